/*
 * Four labels for why a type counts as stateful, valued zero to three.
 */
namespace CodeGuard.Core.Analyzers;

public enum StatefulReason
{
    MutableField,
    PropertyWithSetter,
    MutableCollectionField,
    UnknownExternalType
}
