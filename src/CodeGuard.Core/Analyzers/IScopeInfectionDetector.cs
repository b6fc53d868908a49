/*
 * Asynchronously computes a ScopeInfectionResult for a DependencyGraph, and GetScopeLeaks must
 * then be given that same result back.
 */
using CodeGuard.Core.Graph;

namespace CodeGuard.Core.Analyzers;

public interface IScopeInfectionDetector
{
    Task<ScopeInfectionResult> DetectAsync(DependencyGraph graph, CancellationToken ct = default);
    IReadOnlyList<ScopeLeak> GetScopeLeaks(DependencyGraph graph, ScopeInfectionResult infectionResult);
}
