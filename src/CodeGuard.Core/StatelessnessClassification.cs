/*
 * Four statelessness outcomes; an unset value defaults to Stateless, zero.
 */
namespace CodeGuard.Core;

public enum StatelessnessClassification
{
    Stateless,
    StatelessWithDeps,
    Stateful,
    Unknown
}
