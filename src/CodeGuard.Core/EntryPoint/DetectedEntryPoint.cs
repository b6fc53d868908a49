using Microsoft.CodeAnalysis;

namespace CodeGuard.Core.EntryPoint;

/// <summary>
/// Represents a detected type or method that acts as an application entry point
/// for dependency injection registration or runtime execution.
/// </summary>
/// <param name="Type">The symbol for the detected class or method container.</param>
/// <param name="Kind">The specific kind of entry point.</param>
/// <param name="Location">The source location for diagnostics and navigation.</param>
public record DetectedEntryPoint(
    INamedTypeSymbol Type,
    EntryPointKind Kind,
    Location Location);
