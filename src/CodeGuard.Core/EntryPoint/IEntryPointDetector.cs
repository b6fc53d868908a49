/*
 * Detects entry points asynchronously from a Roslyn solution together with its already built
 * dependency graph.
 */
using CodeGuard.Core.Graph;
using Microsoft.CodeAnalysis;

namespace CodeGuard.Core.EntryPoint;

public interface IEntryPointDetector
{
    Task<EntryPointDetectionResult> DetectAsync(
        Solution solution,
        DependencyGraph graph,
        CancellationToken ct = default);
}
