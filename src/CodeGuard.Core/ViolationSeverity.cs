/*
 * Two severities: Error is zero and the default, Warning one.
 */
namespace CodeGuard.Core;

public enum ViolationSeverity
{
    Error,
    Warning
}
