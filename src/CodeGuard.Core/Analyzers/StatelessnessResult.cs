using Microsoft.CodeAnalysis;

namespace CodeGuard.Core.Analyzers;

/// <summary>
/// Result of analyzing a type for statelessness.
/// </summary>
public sealed record StatelessnessResult(
    INamedTypeSymbol Type,
    StatelessnessClassification Classification,
    IReadOnlyList<StatefulMember> StatefulMembers,
    string Reasoning);
