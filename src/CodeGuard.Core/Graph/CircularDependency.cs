namespace CodeGuard.Core.Graph;

/// <summary>
/// Represents a circular dependency between services.
/// </summary>
/// <param name="Cycle">The services involved in the circular dependency, in order.</param>
public record CircularDependency(IReadOnlyList<ServiceNode> Cycle);
