namespace CodeGuard.Core.Graph;

/// <summary>
/// Detects circular dependencies in a dependency graph using Tarjan's algorithm.
/// </summary>
public sealed class CycleDetector
{
    /// <summary>
    /// These fields make the detector stateful; one instance must not run DetectCycles
    /// concurrently.
    /// </summary>
    private readonly Stack<ServiceNode> _stack = new();
    private readonly Dictionary<ServiceNode, int> _indices = new();
    private readonly Dictionary<ServiceNode, int> _lowLinks = new();
    private readonly HashSet<ServiceNode> _onStack = new();
    private readonly List<CircularDependency> _cycles = new();
    private int _index;

    /// <summary>
    /// Detects all circular dependencies in the graph using Tarjan's strongly connected components algorithm.
    /// </summary>
    /// <param name="graph">The dependency graph to analyze.</param>
    /// <returns>A list of detected circular dependencies.</returns>
    public IReadOnlyList<CircularDependency> DetectCycles(DependencyGraph graph)
    {
        ArgumentNullException.ThrowIfNull(graph);

        _index = 0;
        _stack.Clear();
        _indices.Clear();
        _lowLinks.Clear();
        _onStack.Clear();
        _cycles.Clear();

        // Run Tarjan's algorithm on all nodes
        foreach (var node in graph.Nodes.Values)
        {
            if (!_indices.ContainsKey(node))
            {
                // Starts a search from every unvisited node so that disconnected parts of the
                // graph are covered as well.
                StrongConnect(node);
            }
        }

        // Replace the graph's cycles with the detected ones, so running detection twice on one
        // graph stores every cycle once.
        graph.ClearCircularDependencies();
        foreach (var cycle in _cycles)
        {
            graph.AddCircularDependency(cycle);
        }

        return _cycles;
    }

    /// <summary>
    /// Recursive implementation of Tarjan's strongly connected components algorithm.
    /// </summary>
    private void StrongConnect(ServiceNode node)
    {
        // Set the depth index for this node
        _indices[node] = _index;
        _lowLinks[node] = _index;
        _index++;
        _stack.Push(node);
        _onStack.Add(node);

        // Consider successors of node
        foreach (var edge in node.Dependencies)
        {
            var target = edge.Target;

            if (!_indices.ContainsKey(target))
            {
                // Successor has not yet been visited; recurse on it
                StrongConnect(target);
                _lowLinks[node] = Math.Min(_lowLinks[node], _lowLinks[target]);
            }
            else if (_onStack.Contains(target))
            {
                // Successor is in stack and hence in the current SCC
                _lowLinks[node] = Math.Min(_lowLinks[node], _indices[target]);
            }
        }

        // If node is a root node, pop the stack and generate an SCC
        if (_lowLinks[node] == _indices[node])
        {
            var scc = new List<ServiceNode>();
            ServiceNode member;

            do
            {
                member = _stack.Pop();
                _onStack.Remove(member);
                scc.Add(member);
            } while (member != node);

            // Only report SCCs with more than one member, or a service that depends on itself
            if (scc.Count > 1 || node.Dependencies.Any(edge => edge.Target == node))
            {
                // Reverse to show dependency order
                scc.Reverse();
                _cycles.Add(new CircularDependency(scc));
            }
        }
    }
}
