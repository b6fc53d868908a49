using CodeGuard.Core.Graph;

namespace CodeGuard.Core.Promotion;

/// <summary>
/// Represents a lifetime promotion recommendation for a service.
/// </summary>
/// <param name="Service">The service being analyzed</param>
/// <param name="CurrentLifetime">Current registered lifetime</param>
/// <param name="RecommendedLifetime">Recommended optimal lifetime</param>
/// <param name="Reason">Reason for the recommendation</param>
/// <param name="ReasoningSteps">Step-by-step reasoning explaining the promotion logic</param>
public sealed record PromotionRecommendation(
    ServiceNode Service,
    ServiceLifetime CurrentLifetime,
    ServiceLifetime RecommendedLifetime,
    PromotionReason Reason,
    IReadOnlyList<string> ReasoningSteps)
{
    /// <summary>
    /// Gets whether the recommended lifetime differs from the current lifetime.
    /// </summary>
    public bool HasChange => CurrentLifetime != RecommendedLifetime;

    /// <summary>
    /// Gets a human-readable description of the promotion recommendation.
    /// </summary>
    public string GetDescription()
    {
        // Unchanged services are labelled optimal even when the engine kept them only because
        // demotion was rejected.
        if (!HasChange)
        {
            return $"{Service.GetDisplayName()}: {CurrentLifetime} (optimal)";
        }

        return $"{Service.GetDisplayName()}: {CurrentLifetime} → {RecommendedLifetime}";
    }

    /// <summary>
    /// Gets a detailed reasoning string combining all reasoning steps.
    /// </summary>
    public string GetDetailedDescription()
    {
        // Joins the steps with "; " after a " : " separator, e.g. "A → B: Transient → Singleton :
        // Statelessness: Stateless; Decision matrix suggests: Singleton".
        var description = GetDescription();

        // An empty step list yields the bare description with no trailing separator.
        if (ReasoningSteps.Count == 0)
            return description;

        var reasoning = string.Join("; ", ReasoningSteps);
        return $"{description} : {reasoning}";
    }
}
