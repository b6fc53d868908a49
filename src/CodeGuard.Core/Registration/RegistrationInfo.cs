using Microsoft.CodeAnalysis;

namespace CodeGuard.Core.Registration;

/// <summary>Raw registration information extracted from source code.</summary>
public readonly record struct RegistrationInfo(
    INamedTypeSymbol? ServiceType,
    INamedTypeSymbol? ImplementationType,
    ServiceLifetime Lifetime,
    Location Location,
    RegistrationKind Kind);
