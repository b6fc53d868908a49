/*
 * Classifies the statelessness of one Roslyn type symbol asynchronously, using its semantic model.
 */
using Microsoft.CodeAnalysis;

namespace CodeGuard.Core.Analyzers;

public interface IStatelessnessAnalyzer
{
    Task<StatelessnessResult> AnalyzeAsync(INamedTypeSymbol type, SemanticModel semanticModel, CancellationToken ct = default);
}
