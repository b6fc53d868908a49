/*
 * Six registration forms; Generic is zero, the enum's default value.
 */
namespace CodeGuard.Core;

public enum RegistrationKind
{
    Generic,
    GenericSelf,
    TypeOf,
    Factory,
    Instance,
    Extension
}
