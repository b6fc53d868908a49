namespace CodeGuard.Core.Promotion;

/// <summary>
/// Reason for a promotion recommendation.
/// </summary>
public enum PromotionReason
{
    /// <summary>Stateless with no infection - eligible for Singleton.</summary>
    StatelessNoInfection,

    /// <summary>Stateless but has scoped dependencies - can be Scoped.</summary>
    StatelessWithInfection,

    /// <summary>Appears stateless but uses external type - needs verification.</summary>
    ThreadSafetyUncertain,

    /// <summary>Current lifetime is optimal.</summary>
    NoChangeNeeded,

    /// <summary>Cannot promote due to circular dependency.</summary>
    CannotPromote,

    /// <summary>Child constraint prevents promotion.</summary>
    ChildLifetimeConstraint
}
