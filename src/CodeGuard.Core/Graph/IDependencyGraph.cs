using Microsoft.CodeAnalysis;

namespace CodeGuard.Core.Graph;

/// <summary>
/// Interface for dependency graph operations.
/// </summary>
public interface IDependencyGraph
{
    /// <summary>
    /// Gets all nodes in the graph.
    /// </summary>
    IReadOnlyDictionary<INamedTypeSymbol, ServiceNode> Nodes { get; }

    /// <summary>
    /// Gets entry point nodes.
    /// </summary>
    IReadOnlyList<ServiceNode> EntryPoints { get; }

    /// <summary>
    /// Gets circular dependencies detected in the graph.
    /// </summary>
    IReadOnlyList<CircularDependency> CircularDependencies { get; }

    /// <summary>
    /// Gets all dependencies of a node.
    /// </summary>
    IEnumerable<ServiceNode> GetDependencies(ServiceNode node);

    /// <summary>
    /// Performs topological sort of the graph.
    /// </summary>
    IEnumerable<ServiceNode> TopologicalSort();
}
