using CodeGuard.Core.Graph;

namespace CodeGuard.Core.Analyzers;

/// <summary>
/// Represents the reason why a service was marked as infected with Scoped behaviors.
/// </summary>
public sealed record InfectionInfo(
    InfectionSource Source,
    IReadOnlyList<ServiceNode> InfectionChain)
{
    /// <summary>
    /// Gets a human-readable description of why this service is infected.
    /// </summary>
    public string GetDescription()
    {
        var reason = Source switch
        {
            InfectionSource.DbContext => "depends on DbContext",
            InfectionSource.HttpContextAccessor => "depends on IHttpContextAccessor",
            InfectionSource.ScopedDependency => "depends on a Scoped service",
            InfectionSource.CustomScopedMarker => "has custom scope marker",
            _ => "unknown infection source"
        };

        // A chain of zero or one node adds nothing beyond the reason, so it is omitted; from two
        // nodes up, the names are joined with arrows after the reason.
        if (InfectionChain.Count <= 1)
        {
            return reason;
        }

        var chainDescription = string.Join(" → ", InfectionChain.Select(n => n.GetDisplayName()));
        return $"{reason} (chain: {chainDescription})";
    }
}
