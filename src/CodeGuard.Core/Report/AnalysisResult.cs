using CodeGuard.Core.Analyzers;
using CodeGuard.Core.Graph;
using CodeGuard.Core.Loader;
using CodeGuard.Core.Promotion;
using CodeGuard.Core.Registration;

namespace CodeGuard.Core.Report;

/// <summary>
/// The complete result of running the CodeGuard analysis pipeline.
/// Combines all layers: loading → registrations → graph → violations + recommendations.
/// </summary>
public sealed record AnalysisResult(
    LoadResult LoadResult,
    IReadOnlyList<ServiceRegistration> Registrations,
    DependencyGraph Graph,
    IReadOnlyList<CaptiveDependencyViolation> Violations,
    IReadOnlyList<PromotionRecommendation> Recommendations)
{
    /// <summary>
    /// Whether any error-severity violations were found.
    /// </summary>
    public bool HasErrors => Violations.Any(v => v.Severity == ViolationSeverity.Error);

    /// <summary>
    /// Whether any warning-severity violations were found.
    /// </summary>
    public bool HasWarnings => Violations.Any(v => v.Severity == ViolationSeverity.Warning);

    /// <summary>
    /// Total number of services that recommend a lifetime change.
    /// </summary>
    public int PromotionCount => Recommendations.Count(r => r.HasChange);

    /// <summary>
    /// Total number of errors found.
    /// </summary>
    public int ErrorCount => Violations.Count(v => v.Severity == ViolationSeverity.Error);

    /// <summary>
    /// Total number of warnings found.
    /// </summary>
    public int WarningCount => Violations.Count(v => v.Severity == ViolationSeverity.Warning);
}
