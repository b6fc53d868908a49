using CodeGuard.Core.Lifetime;
using Microsoft.CodeAnalysis;

namespace CodeGuard.Core.Graph;

/// <summary>
/// Represents a node in the dependency graph (typically wraps INamedTypeSymbol).
/// </summary>
public sealed class ServiceNode
{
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
    /// Outgoing dependency edges.
    /// </summary>
    public List<DependencyEdge> Dependencies { get; } = [];

    /// <summary>
    /// Whether this node is an entry point (e.g., ASP.NET controller, background service).
    /// </summary>
    public bool IsEntryPoint { get; set; }

    /// <summary>
    /// The type of entry point if IsEntryPoint is true.
    /// </summary>
    public EntryPointKind? EntryPointKind { get; set; }

    /// <summary>
    /// Source location where this service was registered.
    /// </summary>
    public Location? Location { get; init; }

    /// <summary>
    /// The kind of registration (type, factory, instance).
    /// </summary>
    public RegistrationKind RegistrationKind { get; init; }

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
