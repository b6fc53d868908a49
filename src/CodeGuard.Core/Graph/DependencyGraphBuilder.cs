using CodeGuard.Core.Registration;
using Microsoft.CodeAnalysis;

namespace CodeGuard.Core.Graph;

/// <summary>
/// Builds a dependency graph from service registrations and type analysis.
/// </summary>
public sealed class DependencyGraphBuilder : IDependencyGraphBuilder
{
    // External types known not to be registered by applications
    private static readonly HashSet<string> ExternalTypePatterns =
    [
        "Microsoft.Extensions.Logging.ILogger",
        "Microsoft.Extensions.Logging.ILogger`1",
        "Microsoft.Extensions.Options.IOptions`1",
        "Microsoft.Extensions.Options.IOptionsSnapshot`1",
        "Microsoft.Extensions.Options.IOptionsMonitor`1",
        "Microsoft.Extensions.Configuration.IConfiguration",
        "System.IServiceProvider"
    ];

    /// <summary>
    /// Analyzes constructor dependencies for a service type and links them to the registration.
    /// </summary>
    private async Task AnalyzeConstructorDependenciesAsync(
        Solution solution,
        ServiceNode sourceNode,
        DependencyGraph graph,
        Dictionary<string, List<ServiceRegistration>> serviceTypeLookup,
        CancellationToken ct)
    {
        // Find the constructor with the most parameters (likely the DI constructor)
        var constructors = sourceNode.ImplementationType.Constructors
            .Where(c => !c.IsStatic && c.DeclaredAccessibility == Accessibility.Public)
            .OrderByDescending(c => c.Parameters.Length)
            .ToList();

        // A type with no public instance constructor gets no outgoing edges; its node stays in the
        // graph as a leaf.
        if (constructors.Count == 0)
            return;

        // Ties in parameter count keep declaration order, because OrderByDescending is a stable
        // sort, so the first-declared of equally long constructors wins.
        var diConstructor = constructors[0]; // Take the constructor with most params

        foreach (var parameter in diConstructor.Parameters)
        {
            // Checked per parameter so a cancellation inside a long constructor stops before the
            // next edge is added.
            ct.ThrowIfCancellationRequested();

            // Array, pointer and type-parameter parameters are not named types and produce no
            // edge.
            if (parameter.Type is not INamedTypeSymbol parameterType)
                continue;

            // Check if this is an external type
            bool isExternal = IsExternalType(parameterType);

            // Look up registered services that could satisfy this dependency
            var typeKey = GetTypeKey(parameterType);

            // Keys are fully qualified display strings, so a closed generic like
            // global::N.IRepo<global::N.User> only matches a registration of that exact closed
            // type, not an open generic one.
            if (serviceTypeLookup.TryGetValue(typeKey, out var registrations) && registrations.Count > 0)
            {
                // Use the first registration (could be refined with preference rules)
                var targetRegistration = registrations[0];

                // Registrations without an implementation type, such as factory or instance ones,
                // cannot be a target.
                if (targetRegistration.ImplementationType != null)
                {
                    var targetNode = graph.GetNode(targetRegistration.ImplementationType);

                    // GetNode returns null when the implementation has no node; the dependency is
                    // then silently skipped.
                    if (targetNode != null)
                    {
                        // Edges are only added for registered services, so unregistered
                        // dependencies, external ones included, never appear as edges.
                        graph.AddEdge(sourceNode, targetNode, parameter, isRegistered: true);
                    }
                }
            }
        }
    }

    private static string GetTypeKey(INamedTypeSymbol type)
    {
        // Keeps the global:: prefix and type arguments, so lookup keys on both sides must come
        // from this same method.
        return type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
    }

    private static bool IsExternalType(INamedTypeSymbol type)
    {
        // Remove global:: prefix for comparison
        var typeName = type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
        // The patterns are written without global::, so the prefix must be stripped before
        // comparing.
        if (typeName.StartsWith("global::"))
            typeName = typeName["global::".Length..];

        foreach (var pattern in ExternalTypePatterns)
        {
            // TrimEnd removes every trailing backtick and '1' character, not just the arity
            // suffix, so ILogger`1 becomes ILogger and a prefix match also hits names such as
            // ILoggerFactory.
            if (typeName == pattern || typeName.StartsWith(pattern.TrimEnd('`', '1')))
                return true;
        }

        // Also check the generic type definition against the known patterns
        if (type.IsGenericType)
        {
            // ConstructedFrom gives the generic definition, whose display form uses angle brackets
            // rather than a backtick arity, so it is compared by exact name only.
            var baseType = type.ConstructedFrom;
            var baseTypeName = baseType.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
            
            if (baseTypeName.StartsWith("global::"))
                baseTypeName = baseTypeName["global::".Length..];

            foreach (var pattern in ExternalTypePatterns)
            {
                if (baseTypeName == pattern)
                    return true;
            }
        }

        // Anything not matched, including types from other libraries, counts as application-owned.
        return false;
    }

    public async Task<DependencyGraph> BuildAsync(
        Solution solution,
        IReadOnlyList<ServiceRegistration> registrations,
        CancellationToken ct = default)
    {
        // Both arguments are required; an empty registration list yields an empty graph with no
        // edges or cycles.
        ArgumentNullException.ThrowIfNull(solution);
        ArgumentNullException.ThrowIfNull(registrations);

        var graph = new DependencyGraph();

        // Build a lookup dictionary for registrations by service type for quick resolution
        var serviceTypeLookup = BuildServiceTypeLookup(registrations);

        // Add nodes for each registration
        foreach (var registration in registrations)
        {
            ct.ThrowIfCancellationRequested();

            // The implementation type is the key for the graph node
            if (registration.ImplementationType != null)
            {
                // Nodes are keyed by implementation type, so when several registrations share one
                // implementation, how AddNode treats the repeat decides which service type and
                // lifetime survive.
                var node = new ServiceNode
                {
                    ImplementationType = registration.ImplementationType,
                    ServiceType = registration.ServiceType,
                    CurrentLifetime = registration.CurrentLifetime,
                    Location = registration.Location,
                    RegistrationKind = registration.Kind
                };

                // All nodes must exist before the edge pass, because an edge target is looked up
                // by node and a missing one drops the edge.
                graph.AddNode(node);
            }
        }

        // Analyze constructor dependencies for each implementation type
        foreach (var registration in registrations)
        {
            ct.ThrowIfCancellationRequested();

            if (registration.ImplementationType == null)
                continue;

            // Looked up again instead of reusing the node built above, so duplicate registrations
            // of one implementation analyze the node that is actually in the graph, once per
            // registration.
            var sourceNode = graph.GetNode(registration.ImplementationType);
            if (sourceNode == null)
                continue;

            await AnalyzeConstructorDependenciesAsync(solution, sourceNode, graph, serviceTypeLookup, ct);
        }

        // Detect circular dependencies after building the graph
        graph.DetectCycles();

        // Cycles are already detected here, so callers receive a finished graph.
        return graph;
    }

    /// <summary>
    /// Builds a lookup dictionary mapping service types to their registrations.
    /// </summary>
    private static Dictionary<string, List<ServiceRegistration>> BuildServiceTypeLookup(
        IReadOnlyList<ServiceRegistration> registrations)
    {
        // Each list keeps registrations in input order, so registrations[0] in the edge pass is
        // the earliest matching one.
        var lookup = new Dictionary<string, List<ServiceRegistration>>();

        foreach (var registration in registrations)
        {
            // Map by service type if available
            if (registration.ServiceType != null)
            {
                var key = GetTypeKey(registration.ServiceType);
                // Several registrations can share a service type; all are kept.
                if (!lookup.TryGetValue(key, out var list))
                {
                    list = [];
                    lookup[key] = list;
                }
                list.Add(registration);
            }

            // Also map by implementation type (for cases where the service is implemented directly)
            if (registration.ImplementationType != null)
            {
                var key = GetTypeKey(registration.ImplementationType);
                if (!lookup.TryGetValue(key, out var list))
                {
                    list = [];
                    lookup[key] = list;
                }
                // Stops a registration whose service and implementation type are the same from
                // appearing twice in one list.
                if (!list.Contains(registration))
                {
                    list.Add(registration);
                }
            }
        }

        return lookup;
    }
}
