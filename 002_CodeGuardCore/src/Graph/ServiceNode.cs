using System.Diagnostics;
using Microsoft.CodeAnalysis;

namespace CodeGuard.Core.Graph;

/// <summary>
/// Represents a node in the dependency graph, corresponding to a registered service.
/// </summary>
[DebuggerDisplay(
    "{ServiceType.Name}, {Lifetime}, " +
    "Entry={IsEntryPoint}, Deps={Dependencies.Count}")]
public sealed class ServiceNode
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ServiceNode"/> class.
    /// </summary>
    /// <param name="serviceType">The service interface type symbol.</param>
    /// <param name="implementationType">The implementation type symbol.</param>
    /// <param name="lifetime">The service lifetime.</param>
    /// <param name="registrationLocation">The location of the registration in source code.</param>
    public ServiceNode(
        INamedTypeSymbol serviceType,
        INamedTypeSymbol implementationType,
        ServiceLifetime lifetime,
        Location? registrationLocation)
    {
        ServiceType = serviceType ?? throw new ArgumentNullException(nameof(serviceType));
        ImplementationType = implementationType ?? throw new ArgumentNullException(nameof(implementationType));
        Lifetime = lifetime;
        RegistrationLocation = registrationLocation;
        // The list is mutable and exposed directly; DependencyGraph.AddEdge appends to it without
        // copying.
        Dependencies = [];
        // Entry-point fields are set only through DependencyGraph.MarkAsEntryPoint, which also
        // keeps the graph's EntryPoints list in step.
        IsEntryPoint = false;
        EntryPointKind = null;
    }

    /// <summary>
    /// Gets the service interface type symbol.
    /// </summary>
    public INamedTypeSymbol ServiceType { get; }

    /// <summary>
    /// Gets the implementation type symbol.
    /// </summary>
    public INamedTypeSymbol ImplementationType { get; }

    /// <summary>
    /// Gets the service lifetime (Singleton, Scoped, or Transient).
    /// </summary>
    public ServiceLifetime Lifetime { get; }

    /// <summary>
    /// Gets the location of the registration in source code, or null if unknown.
    /// </summary>
    public Location? RegistrationLocation { get; }

    /// <summary>
    /// Gets the dependencies of this service (constructor-injected parameters).
    /// </summary>
    public List<DependencyEdge> Dependencies { get; }

    /// <summary>
    /// Gets a value indicating whether this node is an entry point (controller, endpoint, main program).
    /// </summary>
    public bool IsEntryPoint { get; set; }

    /// <summary>
    /// Gets the kind of entry point, or null if not an entry point.
    /// </summary>
    public EntryPointKind? EntryPointKind { get; set; }
}
