using Microsoft.CodeAnalysis;

namespace CodeGuard.Core.Registration;

/// <summary>
/// Represents a service registration in a DI container.
/// Captures the service type, implementation, and registration method.
/// </summary>
public record ServiceRegistration(
    INamedTypeSymbol? ServiceType,
    INamedTypeSymbol? ImplementationType,
    ServiceLifetime CurrentLifetime,
    Location Location,
    RegistrationKind Kind)
{
    /// <summary>
    /// Gets whether this registration requires manual review (e.g., factory methods).
    /// </summary>
    public bool RequiresManualReview => Kind == RegistrationKind.Factory;

    /// <summary>
    /// Gets a display name for this registration.
    /// </summary>
    public string GetDisplayName()
    {
        // Both names appear only when both types resolved; the arrow form reads as service mapped
        // to implementation.
        if (ServiceType is not null && ImplementationType is not null)
            return $"{ServiceType.Name} → {ImplementationType.Name}";

        // Falls back to the implementation name before the service name, so a concrete-only
        // registration shows its class; "Unknown" when neither symbol resolved.
        return ImplementationType?.Name ?? ServiceType?.Name ?? "Unknown";
    }
}
