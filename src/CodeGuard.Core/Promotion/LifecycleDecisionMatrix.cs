namespace CodeGuard.Core.Promotion;

/// <summary>
/// Implements the lifecycle decision matrix for determining optimal service lifetimes.
/// Based on statelessness classification and scope infection status.
/// </summary>
public static class LifecycleDecisionMatrix
{
    /// <summary>
    /// Determines the optimal lifetime based on the decision matrix.
    /// Rules:
    /// 1. Stateless:               Infected -> Scoped | Uncertain thread-safety -> Scoped | otherwise Singleton
    /// 2. Stateless (with Deps):   Infected -> Scoped | Uncertain thread-safety -> Scoped | otherwise Singleton
    /// 3. Stateful (Holder):       Transient
    /// 4. Unknown:                 Transient (conservative, requires manual review)
    /// </summary>
    public static ServiceLifetime DetermineOptimalLifetime(
        StatelessnessClassification statelessness,
        bool isScopeInfected,
        bool hasUncertainThreadSafety)
    {
        // Stateless and StatelessWithDeps share one rule: either scope infection or uncertain
        // thread safety caps them at Scoped. Anything not proven stateless stays Transient, and
        // unlisted enum values fall to the same answer.
        return statelessness switch
        {
            StatelessnessClassification.Stateless => isScopeInfected || hasUncertainThreadSafety
                ? ServiceLifetime.Scoped
                : ServiceLifetime.Singleton,
            StatelessnessClassification.StatelessWithDeps => isScopeInfected || hasUncertainThreadSafety
                ? ServiceLifetime.Scoped
                : ServiceLifetime.Singleton,
            StatelessnessClassification.Stateful => ServiceLifetime.Transient,
            StatelessnessClassification.Unknown => ServiceLifetime.Transient,
            _ => ServiceLifetime.Transient
        };
    }

    /// <summary>
    /// Checks if the optimal lifetime represents a valid transition from the current lifetime.
    /// Transitions are one-way: Transient -> Scoped -> Singleton.
    /// Any recommendation that would cause a move to a shorter lifetime is rejected.
    /// </summary>
    public static bool IsValidLifetimeTransition(ServiceLifetime current, ServiceLifetime recommended)
    {
        // Only upward moves or no change count as valid; for example (Singleton, Scoped) and
        // (Scoped, Transient) both return false, so callers can fall back to the current lifetime.
        return (current, recommended) switch
        {
            (ServiceLifetime.Transient, ServiceLifetime.Scoped) => true,     // Promote transient to scoped
            (ServiceLifetime.Transient, ServiceLifetime.Singleton) => true,  // Promote transient to singleton
            (ServiceLifetime.Scoped, ServiceLifetime.Singleton) => true,     // Promote scoped to singleton
            _ => current == recommended                                       // Valid only if unchanged
        };
    }

    /// <summary>
    /// Gets the lifetime ordering number for comparison.
    /// Transient &lt; Scoped &lt; Singleton.
    /// </summary>
    public static int GetLifetimeOrder(ServiceLifetime lifetime) => lifetime switch
    {
        ServiceLifetime.Transient => 0,
        ServiceLifetime.Scoped => 1,
        ServiceLifetime.Singleton => 2,
        _ => 0
    };

    /// <summary>
    /// Checks if the first lifetime is longer-lived than the second.
    /// </summary>
    public static bool IsLongerLived(ServiceLifetime first, ServiceLifetime second)
    {
        // Strict comparison: equal lifetimes are not longer-lived, so a parent may match a child's
        // lifetime. Unlisted enum values rank as Transient (0).
        return GetLifetimeOrder(first) > GetLifetimeOrder(second);
    }
}
