/*
 * Data model for a SARIF log as ReportGenerator serializes it: a schema link, a version and runs,
 * each holding its tool and results.
 */
using System.Text.Json.Serialization;

namespace CodeGuard.Core.Report;

/// <summary>
/// SARIF (Static Analysis Results Interchange Format) report.
/// </summary>
public sealed class SarifReport
{
    /// <summary>
    /// Explicit name overrides the camelCase policy.
    /// </summary>
    [JsonPropertyName("$schema")]
    public required string Schema { get; init; }

    public required string Version { get; init; }

    public required IReadOnlyList<SarifRun> Runs { get; init; }
}

public sealed class SarifRun
{
    public required SarifTool Tool { get; init; }

    public required IReadOnlyList<SarifResult> Results { get; init; }
}

public sealed class SarifTool
{
    public required SarifDriver Driver { get; init; }
}
