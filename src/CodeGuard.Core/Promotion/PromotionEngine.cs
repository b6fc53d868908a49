using CodeGuard.Core.Analyzers;
using CodeGuard.Core.Graph;

namespace CodeGuard.Core.Promotion;

/// <summary>
/// Promotion engine that calculates optimal service lifetimes.
/// Applies the lifecycle decision matrix to each service based on statelessness and scope infection.
/// Ensures child dependencies have longer or equal lifetimes than parents.
/// </summary>
public sealed class PromotionEngine : IPromotionEngine
{
    /// <summary>
    /// Calculates promotion recommendations for all services in the dependency graph.
    /// Services are processed in topological order (dependencies first) to ensure
    /// child lifetime constraints are properly enforced.
    /// </summary>
    public IReadOnlyList<PromotionRecommendation> CalculatePromotions(
        DependencyGraph graph,
        IReadOnlyDictionary<ServiceNode, StatelessnessResult> statelessness,
        ScopeInfectionResult infections)
    {
        // All three inputs are dereferenced unconditionally below, so nulls fail here instead of
        // midway through the loop.
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentNullException.ThrowIfNull(statelessness);
        ArgumentNullException.ThrowIfNull(infections);

        var recommendations = new List<PromotionRecommendation>();
        var calculatedLifetimes = new Dictionary<ServiceNode, ServiceLifetime>();

        // Process services in dependency order (children first)
        // This ensures we know child lifetimes before calculating parent lifetimes
        var topologicalOrder = graph.TopologicalSort().Reverse().ToList();

        // TopologicalSort yields dependents first, so its order is walked reversed: each
        // dependency then comes before its dependents, which read its recommended lifetime.
        foreach (var node in topologicalOrder)
        {
            var recommendation = CalculateNodePromotion(
                node,
                graph,
                statelessness,
                infections,
                calculatedLifetimes);

            // One recommendation per node in sort order, including nodes with no change.
            recommendations.Add(recommendation);

            // Store the calculated lifetime for child constraint checking
            calculatedLifetimes[node] = recommendation.RecommendedLifetime;
        }

        return recommendations;
    }

    private static PromotionRecommendation CalculateNodePromotion(
        ServiceNode node,
        DependencyGraph graph,
        IReadOnlyDictionary<ServiceNode, StatelessnessResult> statelessness,
        ScopeInfectionResult infections,
        Dictionary<ServiceNode, ServiceLifetime> calculatedLifetimes)
    {
        var reasoningSteps = new List<string>();
        var currentLifetime = node.CurrentLifetime;

        // Step 1: Get statelessness classification
        var statelessnessInfo = statelessness.TryGetValue(node, out var stateInfo) ? stateInfo : null;
        // A node missing from the statelessness map is treated as Unknown, which the matrix maps
        // to Transient.
        var classification = statelessnessInfo?.Classification ?? StatelessnessClassification.Unknown;
        reasoningSteps.Add($"Statelessness: {classification}");

        // Step 2: Check scope infection
        var isInfected = infections.IsInfected(node);
        // Infection details are looked up only for the reasoning text; a null info still prints,
        // with an empty source.
        if (isInfected)
        {
            var infectionInfo = infections.GetInfectionInfo(node);
            reasoningSteps.Add($"Scope-infected via {infectionInfo?.Source}");
        }

        // Step 3: Thread safety is uncertain when a dependency could not be analyzed, such as a
        // registered type with no source
        bool hasUncertainThreadSafety = graph.GetDependencies(node).Any(dep =>
            !statelessness.TryGetValue(dep, out var depInfo) || depInfo.Classification == StatelessnessClassification.Unknown);

        // Step 4: Apply decision matrix
        var optimalLifetime = LifecycleDecisionMatrix.DetermineOptimalLifetime(
            classification,
            isInfected,
            hasUncertainThreadSafety);

        // Child constraints and the no-demotion check below may still lower or restore this value.
        reasoningSteps.Add($"Decision matrix suggests: {optimalLifetime}");

        // Step 5: Apply child constraint - node must have lifetime <= min(children lifetimes)
        var recommendedLifetime = ApplyChildConstraints(
            node,
            optimalLifetime,
            graph,
            calculatedLifetimes,
            reasoningSteps);

        // Step 6: Validate the transition
        if (!LifecycleDecisionMatrix.IsValidLifetimeTransition(currentLifetime, recommendedLifetime))
        {
            // Happens when a child constraint pulls a node below its current lifetime, e.g.
            // current Scoped, child Transient: the recommendation is reset to Scoped rather than
            // demoted.
            reasoningSteps.Add($"Cannot demote from {currentLifetime} to {recommendedLifetime}");
            recommendedLifetime = currentLifetime; // Don't demote
        }

        // Step 7: Create recommendation
        var reason = DeterminePromotionReason(
            currentLifetime,
            recommendedLifetime,
            classification,
            isInfected,
            hasUncertainThreadSafety);

        // The reason is derived from the final, post-constraint lifetime, so a constrained node
        // can report NoChangeNeeded.
        return new PromotionRecommendation(
            Service: node,
            CurrentLifetime: currentLifetime,
            RecommendedLifetime: recommendedLifetime,
            Reason: reason,
            ReasoningSteps: reasoningSteps
        );
    }

    /// <summary>
    /// Enforces that no service outlives the dependencies it holds:
    /// Parent.Lifetime &lt;= min(Child.Lifetime for all children)
    /// </summary>
    private static ServiceLifetime ApplyChildConstraints(
        ServiceNode node,
        ServiceLifetime optimalLifetime,
        DependencyGraph graph,
        Dictionary<ServiceNode, ServiceLifetime> calculatedLifetimes,
        List<string> reasoningSteps)
    {
        // Starts from the matrix result and only ever lowers it; each dependency can clamp it to
        // its own lifetime.
        var lifetime = optimalLifetime;

        // Check all direct dependencies
        var dependencies = graph.GetDependencies(node).ToList();

        // Only direct dependencies are checked; deeper ones are already folded into each child's
        // calculated lifetime through topological order.
        foreach (var depNode in dependencies)
        {
            // Use calculated lifetime if available, otherwise use current
            var depLifetime = calculatedLifetimes.TryGetValue(depNode, out var calculated)
                ? calculated
                : depNode.CurrentLifetime;

            // Example: optimal Singleton with one Scoped and one Transient child ends as
            // Transient, logging both constraints.
            if (LifecycleDecisionMatrix.IsLongerLived(lifetime, depLifetime))
            {
                reasoningSteps.Add($"Constrained by child '{depNode.GetDisplayName()}' ({depLifetime})");
                lifetime = depLifetime;
            }
        }

        return lifetime;
    }

    /// <summary>
    /// Determines which promotion reason applies based on the analysis.
    /// </summary>
    private static PromotionReason DeterminePromotionReason(
        ServiceLifetime currentLifetime,
        ServiceLifetime recommendedLifetime,
        StatelessnessClassification classification,
        bool isScopeInfected,
        bool hasUncertainThreadSafety)
    {
        // Checked first so a node whose lifetime stays put never reports a promotion reason,
        // whatever its classification.
        if (currentLifetime == recommendedLifetime)
        {
            return PromotionReason.NoChangeNeeded;
        }

        // Arm order matters: infection is tested before thread safety, so an infected service with
        // uncertain thread safety reports StatelessWithInfection.
        return classification switch
        {
            // Constructor has state - cannot promote
            StatelessnessClassification.Stateful => PromotionReason.CannotPromote,
            StatelessnessClassification.Unknown => PromotionReason.CannotPromote,

            // Any scope infection promotes to Scoped
            StatelessnessClassification.StatelessWithDeps when isScopeInfected => PromotionReason.StatelessWithInfection,
            StatelessnessClassification.Stateless when isScopeInfected => PromotionReason.StatelessWithInfection,

            // Stateless but uncertain thread safety
            StatelessnessClassification.Stateless when hasUncertainThreadSafety => PromotionReason.ThreadSafetyUncertain,
            StatelessnessClassification.StatelessWithDeps when hasUncertainThreadSafety => PromotionReason.ThreadSafetyUncertain,

            // Clean stateless services
            _ => PromotionReason.StatelessNoInfection
        };
    }
}
