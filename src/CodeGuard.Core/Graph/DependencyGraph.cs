using Microsoft.CodeAnalysis;

namespace CodeGuard.Core.Graph;

/// <summary>
/// Represents a dependency graph of registered services.
/// Nodes are services (keyed by implementation type), edges are dependencies.
/// </summary>
public sealed class DependencyGraph : IDependencyGraph
{
    private readonly Dictionary<INamedTypeSymbol, ServiceNode> _nodes;
    private readonly List<ServiceNode> _entryPoints = new();
    private readonly List<CircularDependency> _cycles = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="DependencyGraph"/> class.
    /// </summary>
    public DependencyGraph() : this(SymbolEqualityComparer.Default)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DependencyGraph"/> class
    /// with the specified equality comparer.
    /// </summary>
    /// <param name="comparer">The comparer to use for symbol equality.</param>
    public DependencyGraph(IEqualityComparer<INamedTypeSymbol> comparer)
    {
        _nodes = new Dictionary<INamedTypeSymbol, ServiceNode>(comparer);
    }

    /// <summary>
    /// Gets all nodes in the graph, keyed by implementation type.
    /// </summary>
    public IReadOnlyDictionary<INamedTypeSymbol, ServiceNode> Nodes => _nodes;

    /// <summary>
    /// Gets all entry point nodes in the graph.
    /// </summary>
    public IReadOnlyList<ServiceNode> EntryPoints => _entryPoints;

    /// <summary>
    /// Gets all circular dependencies detected in the graph.
    /// </summary>
    public IReadOnlyList<CircularDependency> CircularDependencies => _cycles;

    /// <summary>
    /// Adds a node to the graph.
    /// </summary>
    /// <param name="node">The node to add.</param>
    public void AddNode(ServiceNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        // A later node with the same implementation type replaces the earlier one, and edges that
        // still point at the old node are left as they were.
        _nodes[node.ImplementationType] = node;
    }

    /// <summary>
    /// Adds a dependency edge from one service to another.
    /// </summary>
    /// <param name="from">The source service node.</param>
    /// <param name="to">The target service node (dependency).</param>
    /// <param name="parameter">The constructor parameter that creates this dependency.</param>
    /// <param name="isRegistered">True if the target is a registered service; false for unregistered dependencies.</param>
    public void AddEdge(ServiceNode from, ServiceNode to, IParameterSymbol parameter, bool isRegistered = true)
    {
        ArgumentNullException.ThrowIfNull(from);
        ArgumentNullException.ThrowIfNull(to);
        ArgumentNullException.ThrowIfNull(parameter);

        var edge = new DependencyEdge(to, parameter, isRegistered);
        // Duplicate edges are not filtered, so two parameters of the same type add two edges and
        // each counts toward in-degree.
        from.Dependencies.Add(edge);
    }

    /// <summary>
    /// Marks a node as an entry point of the specified kind.
    /// </summary>
    /// <param name="node">The node to mark.</param>
    /// <param name="kind">The kind of entry point.</param>
    public void MarkAsEntryPoint(ServiceNode node, EntryPointKind kind)
    {
        ArgumentNullException.ThrowIfNull(node);

        node.IsEntryPoint = true;
        node.EntryPointKind = kind;

        // Linear search keeps the list free of duplicates; marking a node again only updates its
        // kind.
        if (!_entryPoints.Contains(node))
        {
            _entryPoints.Add(node);
        }
    }

    /// <summary>
    /// Gets all direct dependencies of a service node.
    /// </summary>
    /// <param name="node">The service node to get dependencies for.</param>
    /// <returns>An enumerable of dependent service nodes.</returns>
    public IEnumerable<ServiceNode> GetDependencies(ServiceNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        return node.Dependencies.Select(e => e.Target);
    }

    /// <summary>
    /// Performs a topological sort of all nodes in the graph.
    /// </summary>
    /// <returns>Nodes sorted so that dependents come before their dependencies.</returns>
    public IEnumerable<ServiceNode> TopologicalSort()
    {
        // Build in-degree map (count of incoming edges)
        var inDegree = new Dictionary<ServiceNode, int>();

        foreach (var node in _nodes.Values)
        {
            inDegree.TryAdd(node, 0);
            foreach (var edge in node.Dependencies)
            {
                // Edge targets that were never added as nodes are still counted and sorted.
                inDegree.TryAdd(edge.Target, 0);
                inDegree[edge.Target]++;
            }
        }

        // Start with nodes that have no incoming edges
        var queue = new Queue<ServiceNode>();
        foreach (var (node, degree) in inDegree)
        {
            if (degree == 0)
            {
                queue.Enqueue(node);
            }
        }

        var result = new List<ServiceNode>();

        while (queue.Count > 0)
        {
            var node = queue.Dequeue();
            result.Add(node);

            foreach (var edge in node.Dependencies)
            {
                inDegree[edge.Target]--;
                if (inDegree[edge.Target] == 0)
                {
                    queue.Enqueue(edge.Target);
                }
            }
        }

        // Nodes on a cycle never reach in-degree 0, so they and everything reachable only through
        // them are left out of the result; for A->B->A, neither appears.
        return result;
    }

    /// <summary>
    /// Tries to get a node by its implementation type.
    /// </summary>
    /// <param name="implementationType">The implementation type symbol.</param>
    /// <param name="node">The found node, or null if not found.</param>
    /// <returns>True if the node was found; otherwise, false.</returns>
    public bool TryGetNode(INamedTypeSymbol implementationType, out ServiceNode? node)
    {
        return _nodes.TryGetValue(implementationType, out node);
    }

    /// <summary>
    /// Gets a node by its implementation type, or null if not found.
    /// </summary>
    /// <param name="implementationType">The implementation type symbol.</param>
    /// <returns>The node, or null if not found.</returns>
    public ServiceNode? GetNode(INamedTypeSymbol implementationType)
    {
        return _nodes.TryGetValue(implementationType, out var node) ? node : null;
    }

    /// <summary>
    /// Adds a circular dependency to the graph.
    /// </summary>
    /// <param name="cycle">The circular dependency to add.</param>
    internal void AddCircularDependency(CircularDependency cycle)
    {
        _cycles.Add(cycle);
    }

    /// <summary>
    /// Removes all recorded circular dependencies.
    /// </summary>
    internal void ClearCircularDependencies() => _cycles.Clear();

    /// <summary>
    /// Detects circular dependencies in the graph using Tarjan's algorithm.
    /// </summary>
    /// <returns>A list of detected circular dependencies.</returns>
    public IReadOnlyList<CircularDependency> DetectCycles()
    {
        // A new detector is created on each call, so detection state never leaks between calls,
        // and every call replaces the cycles in CircularDependencies.
        var detector = new CycleDetector();
        return detector.DetectCycles(this);
    }
}
