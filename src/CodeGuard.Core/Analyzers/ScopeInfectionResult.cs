using CodeGuard.Core.Graph;

namespace CodeGuard.Core.Analyzers;

/// <summary>
/// Result of scope infection analysis for a dependency graph.
/// </summary>
/// <param name="InfectedServices">Dictionary mapping infected service nodes to their infection info.</param>
public sealed record ScopeInfectionResult(IReadOnlyDictionary<ServiceNode, InfectionInfo> InfectedServices)
{
    /// <summary>
    /// Checks if a specific service is infected by scopes.
    /// </summary>
    public bool IsInfected(ServiceNode node) => InfectedServices.ContainsKey(node);

    /// <summary>
    /// Gets the infection information for a specific service.
    /// </summary>
    public InfectionInfo? GetInfectionInfo(ServiceNode node) =>
        InfectedServices.TryGetValue(node, out var info) ? info : null;
}
