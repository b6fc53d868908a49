using Microsoft.CodeAnalysis;

namespace CodeGuard.Core.EntryPoint;

/// <summary>
/// Represents a Minimal API endpoint detected via HTTP mapping methods (MapGet, MapPost, etc.).
/// </summary>
public record MinimalApiEndpoint(
    string MethodName,
    string? Route,
    Location Location);
