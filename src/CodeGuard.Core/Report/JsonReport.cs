using System.Text.Json.Serialization;

namespace CodeGuard.Core.Report;

/// <summary>
/// A serializable object representing the entire analysis result for JSON output.
/// </summary>
public sealed class JsonReport
{
    /// <summary>
    /// Version of the tool that produced this report.
    /// </summary>
    [JsonPropertyName("toolVersion")]
    public required string ToolVersion { get; init; }

    /// <summary>
    /// ISO 8601 timestamp of when the analysis ran.
    /// </summary>
    [JsonPropertyName("analyzedAt")]
    public required DateTime AnalyzedAt { get; init; }

    /// <summary>
    /// Path to the analyzed solution or directory.
    /// </summary>
    [JsonPropertyName("solutionPath")]
    public required string SolutionPath { get; init; }

    /// <summary>
    /// Summary statistics.
    /// </summary>
    [JsonPropertyName("summary")]
    public required ReportSummary Summary { get; init; }

    /// <summary>
    /// All detected captive dependency violations.
    /// </summary>
    [JsonPropertyName("violations")]
    public required IReadOnlyList<ViolationEntry> Violations { get; init; }

    /// <summary>
    /// All promotion recommendations.
    /// </summary>
    [JsonPropertyName("recommendations")]
    public required IReadOnlyList<RecommendationEntry> Recommendations { get; init; }
}

/// <summary>
/// Summary counts for a report; all values default to zero when not set, so an empty analysis
/// serializes as a summary of zeros rather than being omitted.
/// </summary>
public sealed class ReportSummary
{
    [JsonPropertyName("totalServices")]
    public int TotalServices { get; init; }

    [JsonPropertyName("transientCount")]
    public int TransientCount { get; init; }

    [JsonPropertyName("scopedCount")]
    public int ScopedCount { get; init; }

    [JsonPropertyName("singletonCount")]
    public int SingletonCount { get; init; }

    /// <summary>
    /// Expected to match AnalysisResult.ErrorCount, which counts only violations of Error severity.
    /// </summary>
    [JsonPropertyName("errorCount")]
    public int ErrorCount { get; init; }

    [JsonPropertyName("warningCount")]
    public int WarningCount { get; init; }

    /// <summary>
    /// Counts only recommendations whose HasChange is true, not every recommendation listed in the
    /// report.
    /// </summary>
    [JsonPropertyName("promotionCount")]
    public int PromotionCount { get; init; }
}

/// <summary>
/// One captive dependency violation flattened to strings, so the JSON shape does not depend on the
/// analyzer's own types.
/// </summary>
public sealed class ViolationEntry
{
    /// <summary>
    /// Severity is written as text rather than a number, so consumers compare names rather than
    /// enum values.
    /// </summary>
    [JsonPropertyName("severity")]
    public required string Severity { get; init; }

    [JsonPropertyName("captorService")]
    public required string CaptorService { get; init; }

    [JsonPropertyName("captiveService")]
    public required string CaptiveService { get; init; }

    [JsonPropertyName("message")]
    public required string Message { get; init; }

    /// <summary>
    /// Services along the path from captor to captive.
    /// </summary>
    [JsonPropertyName("dependencyChain")]
    public required IReadOnlyList<string> DependencyChain { get; init; }
}

/// <summary>
/// One lifetime-change recommendation flattened to strings for JSON output.
/// </summary>
public sealed class RecommendationEntry
{
    [JsonPropertyName("service")]
    public required string Service { get; init; }

    [JsonPropertyName("currentLifetime")]
    public required string CurrentLifetime { get; init; }

    [JsonPropertyName("recommendedLifetime")]
    public required string RecommendedLifetime { get; init; }

    [JsonPropertyName("reason")]
    public required string Reason { get; init; }

    /// <summary>
    /// The individual steps behind the summary in Reason, kept as an ordered list.
    /// </summary>
    [JsonPropertyName("reasoningSteps")]
    public required IReadOnlyList<string> ReasoningSteps { get; init; }

    [JsonPropertyName("location")]
    public required string Location { get; init; }
}
