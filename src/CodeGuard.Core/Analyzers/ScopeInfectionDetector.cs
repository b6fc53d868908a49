using CodeGuard.Core.Graph;
using Microsoft.CodeAnalysis;

namespace CodeGuard.Core.Analyzers;

/// <summary>
/// Detects singleton services infected by resource scopes (DbContext, HttpContext).
/// </summary>
public sealed class ScopeInfectionDetector : IScopeInfectionDetector
{
    /// <summary>
    /// Comparison is ordinal and exact, so the names must be fully qualified with no generic arity.
    /// </summary>
    private static readonly HashSet<string> DbContextTypeNames = new(StringComparer.Ordinal)
    {
        "Microsoft.EntityFrameworkCore.DbContext",
        "System.Data.Entity.DbContext"
    };

    private static readonly HashSet<string> HttpContextAccessorTypeNames = new(StringComparer.Ordinal)
    {
        "Microsoft.AspNetCore.Http.IHttpContextAccessor",
        "Microsoft.AspNetCore.Http.HttpContextAccessor"
    };

    /// <summary>
    /// Analyzes the dependency graph to detect infected services.
    /// </summary>
    /// <param name="graph">The dependency graph.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The scope infection analysis result.</returns>
    public Task<ScopeInfectionResult> DetectAsync(DependencyGraph graph, CancellationToken ct = default)
    {
        // Cancellation is checked before work starts and again on each node and each queue step.
        // An exception is thrown rather than a partial result being returned.
        ct.ThrowIfCancellationRequested();
        
        // Key equality follows ServiceNode equality. Each node is stored once, with at most one
        // infection.
        var infectedServices = new Dictionary<ServiceNode, InfectionInfo>();
        
        // First pass: Identify directly infected services
        foreach (var node in graph.Nodes.Values)
        {
            ct.ThrowIfCancellationRequested();
            
            var directInfection = DetectDirectInfection(node);
            if (directInfection != null)
            {
                infectedServices[node] = directInfection;
            }
        }
        
        // Second pass: Propagate infections backwards along dependency edges
        PropagateInfections(graph, infectedServices, ct);
        
        var result = new ScopeInfectionResult(infectedServices);
        // The work runs synchronously and the result is wrapped in a completed task.
        return Task.FromResult(result);
    }

    /// <summary>
    /// Gets all singleton services that have scope infection.
    /// </summary>
    public IReadOnlyList<ScopeLeak> GetScopeLeaks(DependencyGraph graph, ScopeInfectionResult infectionResult)
    {
        var leaks = new List<ScopeLeak>();
        
        foreach (var node in graph.Nodes.Values)
        {
            // Only singletons are reported. Transient or scoped nodes may be infected too, but
            // they are not treated as leaks.
            if (node.CurrentLifetime == ServiceLifetime.Singleton && 
                infectionResult.IsInfected(node))
            {
                // IsInfected has just confirmed the key, so the lookup cannot return null here.
                var infectionInfo = infectionResult.GetInfectionInfo(node)!;
                leaks.Add(new ScopeLeak(node, infectionInfo));
            }
        }
        
        return leaks;
    }

    /// <summary>
    /// Detects direct infection by checking if a service type or one of its dependencies is a scope type.
    /// </summary>
    private InfectionInfo? DetectDirectInfection(ServiceNode node)
    {
        // Check if this service itself is a scope type
        var implInfectionSource = ClassifyInfectionSource(node.ImplementationType);
        if (implInfectionSource.HasValue)
        {
            return new InfectionInfo(implInfectionSource.Value, new[] { node });
        }

        if (node.ServiceType != null)
        {
            var serviceInfectionSource = ClassifyInfectionSource(node.ServiceType);
            if (serviceInfectionSource.HasValue)
            {
                return new InfectionInfo(serviceInfectionSource.Value, new[] { node });
            }
        }
        
        // Check if this service has a scoped lifetime
        if (node.CurrentLifetime == ServiceLifetime.Scoped)
        {
            return new InfectionInfo(InfectionSource.ScopedDependency, new[] { node });
        }
        
        // Check dependencies - look for scope types or scoped registrations
        foreach (var edge in node.Dependencies)
        {
            var info = DetectEdgeInfection(node, edge);
            if (info != null)
                return info;
        }

        return null;
    }

    /// <summary>
    /// Detects infection through a specific edge.
    /// </summary>
    private static InfectionInfo? DetectEdgeInfection(ServiceNode node, DependencyEdge edge)
    {
        // For constructor edges, check if the parameter is a scope type
        if (!edge.IsRegisteredService)
        {
            var paramInfectionSource = ClassifyInfectionSource(edge.Parameter.Type);
            if (paramInfectionSource.HasValue)
            {
                return new InfectionInfo(paramInfectionSource.Value, new[] { node });
            }
        }
        else
        {
            // For registered service edges, check if the target is scope-related
            var targetInfectionSource = ClassifyInfectionSource(edge.Target.ImplementationType);
            if (targetInfectionSource.HasValue)
            {
                return new InfectionInfo(targetInfectionSource.Value, new[] { node, edge.Target });
            }

            if (edge.Target.ServiceType != null)
            {
                var targetServiceInfectionSource = ClassifyInfectionSource(edge.Target.ServiceType);
                if (targetServiceInfectionSource.HasValue)
                {
                    return new InfectionInfo(targetServiceInfectionSource.Value, new[] { node, edge.Target });
                }
            }
            
            // If the target service is scoped, this creates an infection
            if (edge.Target.CurrentLifetime == ServiceLifetime.Scoped)
            {
                return new InfectionInfo(InfectionSource.ScopedDependency, new[] { node, edge.Target });
            }
        }

        return null;
    }

    /// <summary>
    /// Classifies whether a type is a known infection source (DbContext, HttpContext).
    /// </summary>
    private static InfectionSource? ClassifyInfectionSource(ITypeSymbol type)
    {
        if (IsDbContextType(type))
            return InfectionSource.DbContext;
        
        if (IsHttpContextAccessorType(type))
            return InfectionSource.HttpContextAccessor;
        
        return null;
    }

    /// <summary>
    /// Propagates infections backwards through the dependency graph.
    /// </summary>
    private static void PropagateInfections(
        DependencyGraph graph, 
        Dictionary<ServiceNode, InfectionInfo> infectedServices, 
        CancellationToken ct)
    {
        // Build reverse dependency map for efficient backward propagation
        var reverseDependencies = new Dictionary<ServiceNode, List<ServiceNode>>();
        
        foreach (var node in graph.Nodes.Values)
        {
            foreach (var edge in node.Dependencies)
            {
                // Only registered-service edges are reversed. A constructor parameter with no
                // registration has no target node, so infection cannot spread through it.
                if (edge.IsRegisteredService)
                {
                    if (!reverseDependencies.TryGetValue(edge.Target, out var list))
                    {
                        list = new List<ServiceNode>();
                        reverseDependencies[edge.Target] = list;
                    }
                    list.Add(node);
                }
            }
        }

        // BFS backwards from infected services
        var queue = new Queue<ServiceNode>(infectedServices.Keys);
        
        while (queue.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            
            // Breadth-first order means each dependent is first reached through the shortest path
            // of registered edges from some infected node, so its chain never grows longer than
            // needed.
            var infectedNode = queue.Dequeue();
            
            if (!reverseDependencies.TryGetValue(infectedNode, out var dependents))
                continue;

            var infectionInfo = infectedServices[infectedNode];
            
            foreach (var dependent in dependents)
            {
                // A node already in the map keeps the infection it was given first. Direct
                // infections from the first pass are never overwritten, and the check ends the
                // loop on cyclic graphs.
                if (!infectedServices.ContainsKey(dependent))
                {
                    // The chain runs from the dependent towards the source. If A depends on B and
                    // B's chain is [B, DbContextImpl], A's chain becomes [A, B, DbContextImpl].
                    var chain = new List<ServiceNode> { dependent };
                    chain.AddRange(infectionInfo.InfectionChain);
                    
                    infectedServices[dependent] = new InfectionInfo(
                        infectionInfo.Source, 
                        chain);
                    
                    queue.Enqueue(dependent);
                }
            }
        }
    }

    /// <summary>
    /// Checks if a type is a DbContext or derived from DbContext.
    /// </summary>
    private static bool IsDbContextType(ITypeSymbol type)
    {
        var current = type;
        // The walk follows BaseType up to object, where it becomes null. Any subclass of either
        // DbContext type therefore matches. Interfaces have no base type, so an interface is only
        // checked against its own name.
        while (current != null)
        {
            var fullName = GetFullTypeName(current);
            if (DbContextTypeNames.Contains(fullName))
                return true;
            
            current = current.BaseType;
        }
        
        return false;
    }

    /// <summary>
    /// Checks if a type is IHttpContextAccessor or related.
    /// </summary>
    private static bool IsHttpContextAccessorType(ITypeSymbol type)
    {
        var fullName = GetFullTypeName(type);
        if (HttpContextAccessorTypeNames.Contains(fullName))
            return true;

        // Check interfaces
        if (type is INamedTypeSymbol namedType)
        {
            foreach (var iface in namedType.AllInterfaces)
            {
                var ifaceName = GetFullTypeName(iface);
                if (HttpContextAccessorTypeNames.Contains(ifaceName))
                    return true;
            }
        }

        return false;
    }

    private static string GetFullTypeName(ITypeSymbol type)
    {
        if (type is INamedTypeSymbol namedType)
        {
            // The name is built without type arguments, so every generic instantiation maps to the
            // same key. For a type in the global namespace, only the bare name is returned.
            var ns = namedType.ContainingNamespace?.ToDisplayString();
            if (!string.IsNullOrEmpty(ns))
                return ns + "." + namedType.Name;

            return namedType.Name;
        }

        // Arrays, pointers and type parameters go through the display string, which never matches
        // the full names in the sets.
        return type.ToDisplayString();
    }
}
