/*
 * Four labels for where an infection comes from, valued zero to three.
 */
namespace CodeGuard.Core.Analyzers;

public enum InfectionSource
{
    DbContext,
    HttpContextAccessor,
    ScopedDependency,
    CustomScopedMarker
}
