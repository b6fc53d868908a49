/*
 * Combines a graph, per-node statelessness results and scope infections into promotion
 * recommendations, so both analyses must finish first.
 */
using CodeGuard.Core.Analyzers;
using CodeGuard.Core.Graph;

namespace CodeGuard.Core.Promotion;

public interface IPromotionEngine
{
    IReadOnlyList<PromotionRecommendation> CalculatePromotions(
        DependencyGraph graph,
        IReadOnlyDictionary<ServiceNode, StatelessnessResult> statelessness,
        ScopeInfectionResult infections);
}
