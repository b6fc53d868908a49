/*
 * Contract that turns a dependency graph, optionally with a scope infection result, into
 * captive-dependency violations.
 */
using CodeGuard.Core.Graph;

namespace CodeGuard.Core.Analyzers;

public interface ICaptiveDependencyDetector
{
    IReadOnlyList<CaptiveDependencyViolation> Detect(IDependencyGraph graph);
    IReadOnlyList<CaptiveDependencyViolation> Detect(IDependencyGraph graph, ScopeInfectionResult infections);
}
