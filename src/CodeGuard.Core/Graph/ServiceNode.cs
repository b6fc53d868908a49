using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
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
    /// Initializes a new instance of the <see cref="ServiceNode"/> class from an object initializer.
    /// </summary>
    public ServiceNode()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ServiceNode"/> class.
    /// </summary>
    /// <param name="serviceType">The service interface type symbol.</param>
    /// <param name="implementationType">The implementation type symbol.</param>
    /// <param name="lifetime">The service lifetime.</param>
    /// <param name="registrationLocation">The location of the registration in source code.</param>
    [SetsRequiredMembers]
    public ServiceNode(
        INamedTypeSymbol serviceType,
        INamedTypeSymbol implementationType,
        ServiceLifetime lifetime,
        Location? registrationLocation)
    {
        ServiceType = serviceType ?? throw new ArgumentNullException(nameof(serviceType));
        ImplementationType = implementationType ?? throw new ArgumentNullException(nameof(implementationType));
        CurrentLifetime = lifetime;
        Location = registrationLocation;
        // Entry-point fields are set only through DependencyGraph.MarkAsEntryPoint, which also
        // keeps the graph's EntryPoints list in step.
        IsEntryPoint = false;
        EntryPointKind = null;
    }

    /// <summary>
    /// The service type symbol (null when the implementation is registered directly).
    /// </summary>
    public INamedTypeSymbol? ServiceType { get; init; }

    /// <summary>
    /// The implementation type symbol.
    /// </summary>
    public required INamedTypeSymbol ImplementationType { get; init; }

    /// <summary>
    /// The current registered lifetime.
    /// </summary>
    public required ServiceLifetime CurrentLifetime { get; init; }

    /// <summary>
    /// Gets the service lifetime (Singleton, Scoped, or Transient).
    /// </summary>
    public ServiceLifetime Lifetime => CurrentLifetime;

    /// <summary>
    /// Source location where this service was registered.
    /// </summary>
    public Location? Location { get; init; }

    /// <summary>
    /// Gets the location of the registration in source code, or null if unknown.
    /// </summary>
    public Location? RegistrationLocation => Location;

    /// <summary>
    /// The kind of registration (type, factory, instance).
    /// </summary>
    public RegistrationKind RegistrationKind { get; init; }

    /// <summary>
    /// Gets the dependencies of this service (constructor-injected parameters).
    /// </summary>
    /// <remarks>
    /// The list is mutable and exposed directly; DependencyGraph.AddEdge appends to it without
    /// copying.
    /// </remarks>
    public List<DependencyEdge> Dependencies { get; } = [];

    /// <summary>
    /// Gets a value indicating whether this node is an entry point (controller, endpoint, main program).
    /// </summary>
    public bool IsEntryPoint { get; set; }

    /// <summary>
    /// Gets the kind of entry point, or null if not an entry point.
    /// </summary>
    public EntryPointKind? EntryPointKind { get; set; }

    /// <summary>
    /// Gets a display name for this service node.
    /// </summary>
    public string GetDisplayName()
    {
        // ServiceType is null for registrations made by implementation type alone.
        if (ServiceType != null)
        {
            // Uses short names only, so two types with the same name in different namespaces
            // display alike; use FullyQualifiedName to tell them apart.
            return $"{ServiceType.Name} → {ImplementationType.Name}";
        }

        return ImplementationType.Name;
    }

    /// <summary>
    /// Gets the fully qualified name of the implementation type.
    /// </summary>
    public string FullyQualifiedName =>
        ImplementationType.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
}
