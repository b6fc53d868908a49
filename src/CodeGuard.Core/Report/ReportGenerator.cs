/*
 * Turns one AnalysisResult into a report string in console text, JSON, SARIF or HTML form.
 * GenerateAsync picks the builder by format, and each builder reads the same result: it counts
 * registrations per lifetime, splits violations by severity and keeps only recommendations whose
 * HasChange is true. The JSON and SARIF paths build plain data objects and serialize them with the
 * one shared JsonOptions. The console and HTML paths append text to a StringBuilder. The console
 * and HTML builders stop early with a success message when there is nothing to report, while the
 * JSON and SARIF builders always emit their full structure, with empty lists where needed.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CodeGuard.Core.Analyzers;
using CodeGuard.Core.Promotion;

namespace CodeGuard.Core.Report;

/// <summary>
/// Generates reports in various formats.
/// </summary>
public sealed class ReportGenerator : IReportGenerator
{
    /// <summary>
    /// Shared by the JSON and SARIF builders. Output is indented, property names become camelCase,
    /// null properties are left out, and enum values are written as camelCase strings rather than
    /// numbers. Leaving nulls out is what drops the locations of a SARIF result when
    /// CreateLocations returns null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    /// <summary>
    /// Does all work synchronously and returns an already completed task, so the token is checked
    /// only once, before any report is built; cancelling after that has no effect on the report
    /// being produced.
    /// </summary>
    public Task<string> GenerateAsync(AnalysisResult result, ReportFormat format, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(result);
        ct.ThrowIfCancellationRequested();

        // Any format value outside the four handled members, such as an integer cast to
        // ReportFormat, throws instead of producing an empty report.
        var report = format switch
        {
            ReportFormat.Console => GenerateConsoleReport(result),
            ReportFormat.Json => GenerateJsonReport(result),
            ReportFormat.Sarif => GenerateSarifReport(result),
            ReportFormat.Html => GenerateHtmlReport(result),
            _ => throw new ArgumentOutOfRangeException(nameof(format), format, "Unsupported report format")
        };

        return Task.FromResult(report);
    }

    #region Console Report

    /// <summary>
    /// Writes the banner and summary first, then errors and warnings, then recommendations that
    /// change a lifetime; each later section is written only when it has entries.
    /// </summary>
    private static string GenerateConsoleReport(AnalysisResult result)
    {
        var sb = new StringBuilder();

        sb.AppendLine("═══════════════════════════════════════════════════════════════");
        sb.AppendLine("                    CodeGuard DI Lifecycle Audit               ");
        sb.AppendLine("═══════════════════════════════════════════════════════════════");
        sb.AppendLine();

        // Summary
        AppendSummary(sb, result);

        // This check uses the result's own flags and PromotionCount, while the sections below
        // filter the lists themselves; with no errors, warnings or promotions the output ends
        // after the summary with a single success line.
        if (!result.HasErrors && !result.HasWarnings && result.PromotionCount == 0)
        {
            sb.AppendLine("✓ DI configuration is optimal. No issues found.");
            sb.AppendLine();
            return sb.ToString();
        }

        // Violations
        if (result.Violations.Count > 0)
        {
            AppendViolations(sb, result);
        }

        // Recommendations
        var promotions = result.Recommendations.Where(r => r.HasChange).ToList();
        // Only recommendations with HasChange set reach this point, so a result whose
        // recommendations all keep their lifetime produces no Recommendations section at all.
        if (promotions.Count > 0)
        {
            AppendRecommendations(sb, promotions);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Prints the counters reported by the load and analysis steps as they are, then counts
    /// registrations per lifetime by their CurrentLifetime, making one separate pass over
    /// Registrations for each lifetime.
    /// </summary>
    private static void AppendSummary(StringBuilder sb, AnalysisResult result)
    {
        sb.AppendLine("Summary");
        sb.AppendLine("───────────────────────────────────────────────────────────────");
        sb.AppendLine($"  Projects loaded:    {result.LoadResult.ProjectCount}");
        sb.AppendLine($"  Documents loaded:   {result.LoadResult.DocumentCount}");
        sb.AppendLine($"  Services found:     {result.Registrations.Count}");
        sb.AppendLine($"  Errors:             {result.ErrorCount}");
        sb.AppendLine($"  Warnings:           {result.WarningCount}");
        sb.AppendLine($"  Promotions:         {result.PromotionCount}");
        sb.AppendLine();

        var transientCount = result.Registrations.Count(r => r.CurrentLifetime == ServiceLifetime.Transient);
        var scopedCount = result.Registrations.Count(r => r.CurrentLifetime == ServiceLifetime.Scoped);
        var singletonCount = result.Registrations.Count(r => r.CurrentLifetime == ServiceLifetime.Singleton);

        sb.AppendLine("  Lifetime Distribution:");
        sb.AppendLine($"    Transient:  {transientCount}");
        sb.AppendLine($"    Scoped:     {scopedCount}");
        sb.AppendLine($"    Singleton:  {singletonCount}");
        sb.AppendLine();
    }

    /// <summary>
    /// Only violations whose severity is exactly Error or Warning are printed, errors first, each
    /// group under its own heading. A group with no entries is skipped entirely, and each line is
    /// the GetDescription text indented by two spaces.
    /// </summary>
    private static void AppendViolations(StringBuilder sb, AnalysisResult result)
    {
        var errors = result.Violations.Where(v => v.Severity == ViolationSeverity.Error).ToList();
        if (errors.Count > 0)
        {
            sb.AppendLine("Errors");
            sb.AppendLine("───────────────────────────────────────────────────────────────");
            foreach (var violation in errors)
            {
                sb.AppendLine($"  {violation.GetDescription()}");
            }
            sb.AppendLine();
        }

        var warnings = result.Violations.Where(v => v.Severity == ViolationSeverity.Warning).ToList();
        if (warnings.Count > 0)
        {
            sb.AppendLine("Warnings");
            sb.AppendLine("───────────────────────────────────────────────────────────────");
            foreach (var violation in warnings)
            {
                sb.AppendLine($"  {violation.GetDescription()}");
            }
            sb.AppendLine();
        }
    }

    private static void AppendRecommendations(StringBuilder sb, List<PromotionRecommendation> promotions)
    {
        sb.AppendLine("Recommendations");
        sb.AppendLine("───────────────────────────────────────────────────────────────");
        foreach (var rec in promotions)
        {
            // Prefers the recorded reasoning steps joined by semicolons, so steps "A" and "B" give
            // "A; B"; only when there are no steps does it fall back to the fixed text for the
            // Reason value.
            var reason = rec.ReasoningSteps.Count > 0
                ? string.Join("; ", rec.ReasoningSteps)
                : GetReasonDescription(rec.Reason);

            sb.AppendLine($"  {rec.Service.GetDisplayName()}:");
            sb.AppendLine($"    {rec.CurrentLifetime} → {rec.RecommendedLifetime} : {reason}");
        }
        sb.AppendLine();
    }

    /// <summary>
    /// Maps each known PromotionReason to fixed text; a value without a case here gets "Unknown
    /// reason" rather than throwing. Shared by the console, JSON and HTML reports.
    /// </summary>
    private static string GetReasonDescription(PromotionReason reason) => reason switch
    {
        PromotionReason.StatelessNoInfection => "Stateless with no scope infection",
        PromotionReason.StatelessWithInfection => "Stateless but has scope-infected dependencies",
        PromotionReason.ThreadSafetyUncertain => "Thread safety uncertain, recommending Scoped",
        PromotionReason.NoChangeNeeded => "Already at optimal lifetime",
        PromotionReason.CannotPromote => "Cannot promote due to state or unknown characteristics",
        PromotionReason.ChildLifetimeConstraint => "Child dependency has shorter lifecycle",
        _ => "Unknown reason"
    };

    #endregion

    #region JSON Report

    /// <summary>
    /// Builds a JsonReport object and serializes it. AnalyzedAt is read from the UTC clock at call
    /// time, so two runs over the same input differ in that field.
    /// </summary>
    private static string GenerateJsonReport(AnalysisResult result)
    {
        // All violations are included whatever their severity, while recommendations are filtered
        // to those with HasChange, as in the other formats.
        var report = new JsonReport
        {
            ToolVersion = "1.0.0",
            AnalyzedAt = DateTime.UtcNow,
            SolutionPath = GetSolutionPath(result),
            Summary = CreateSummary(result),
            Violations = result.Violations.Select(CreateViolationEntry).ToList(),
            Recommendations = result.Recommendations
                .Where(r => r.HasChange)
                .Select(CreateRecommendationEntry)
                .ToList()
        };

        return JsonSerializer.Serialize(report, JsonOptions);
    }

    private static string GetSolutionPath(AnalysisResult result)
    {
        // Falls back to "Unknown" when no solution was loaded or the solution has no file path, so
        // this field is never null in the output.
        return result.LoadResult.Solution?.FilePath ?? "Unknown";
    }

    /// <summary>
    /// Recomputes the per-lifetime counts from Registrations, while the error, warning and
    /// promotion numbers come from the result's own counters rather than from the filtered lists.
    /// </summary>
    private static ReportSummary CreateSummary(AnalysisResult result)
    {
        return new ReportSummary
        {
            TotalServices = result.Registrations.Count,
            TransientCount = result.Registrations.Count(r => r.CurrentLifetime == ServiceLifetime.Transient),
            ScopedCount = result.Registrations.Count(r => r.CurrentLifetime == ServiceLifetime.Scoped),
            SingletonCount = result.Registrations.Count(r => r.CurrentLifetime == ServiceLifetime.Singleton),
            ErrorCount = result.ErrorCount,
            WarningCount = result.WarningCount,
            PromotionCount = result.PromotionCount
        };
    }

    /// <summary>
    /// Severity is turned into a string with ToString, so it holds the enum member name such as
    /// "Error" and is not touched by the camelCase enum converter. The dependency chain keeps its
    /// original order, mapped to display names.
    /// </summary>
    private static ViolationEntry CreateViolationEntry(CaptiveDependencyViolation violation)
    {
        return new ViolationEntry
        {
            Severity = violation.Severity.ToString(),
            CaptorService = violation.CaptorService.GetDisplayName(),
            CaptiveService = violation.CaptiveService.GetDisplayName(),
            Message = violation.GetDescription(),
            DependencyChain = violation.DependencyChain
                .Select(n => n.GetDisplayName())
                .ToList()
        };
    }

    /// <summary>
    /// Location is rendered as the file path plus a one-based line. Microsoft.CodeAnalysis line
    /// positions are zero-based, so a service starting at line index 41 gives "path:42". A missing
    /// location gives "Unknown", and a location without a source tree puts "Unknown" in place of
    /// the path but keeps the line part.
    /// </summary>
    private static RecommendationEntry CreateRecommendationEntry(PromotionRecommendation recommendation)
    {
        var serviceLocation = recommendation.Service.Location;
        var location = serviceLocation == null
            ? "Unknown"
            : $"{serviceLocation.SourceTree?.FilePath ?? "Unknown"}:{serviceLocation.GetLineSpan().StartLinePosition.Line + 1}";

        // Reason always uses the fixed text for the Reason value, and ReasoningSteps is copied as
        // a separate list. The console and HTML reports differ: they show the steps in place of
        // the reason whenever any steps exist.
        return new RecommendationEntry
        {
            Service = recommendation.Service.GetDisplayName(),
            CurrentLifetime = recommendation.CurrentLifetime.ToString(),
            RecommendedLifetime = recommendation.RecommendedLifetime.ToString(),
            Reason = GetReasonDescription(recommendation.Reason),
            ReasoningSteps = recommendation.ReasoningSteps.ToList(),
            Location = location
        };
    }

    #endregion

    #region SARIF Report

    /// <summary>
    /// Builds a single run whose driver declares the three rules and whose results refer to them by
    /// id, then serializes it with the same options as the JSON report.
    /// </summary>
    private static string GenerateSarifReport(AnalysisResult result)
    {
        var sarif = new SarifReport
        {
            Schema = "https://raw.githubusercontent.com/oasis-tcs/sarif-spec/master/Schemata/sarif-schema-2.1.0.json",
            Version = "2.1.0",
            Runs =
            [
                new SarifRun
                {
                    Tool = new SarifTool
                    {
                        Driver = new SarifDriver
                        {
                            Name = "CodeGuard",
                            Version = "1.0.0",
                            InformationUri = "https://tools.example/analyzer",
                            Rules = GetSarifRules()
                        }
                    },
                    Results = CreateSarifResults(result)
                }
            ]
        };

        return JsonSerializer.Serialize(sarif, JsonOptions);
    }

    /// <summary>
    /// The rule ids declared here must match the RuleId strings written in CreateSarifResults, and
    /// each rule's default level matches the level given to its results there.
    /// </summary>
    private static List<SarifRule> GetSarifRules()
    {
        return
        [
            new SarifRule
            {
                Id = "CG001",
                Name = "CaptiveDependencyError",
                ShortDescription = new SarifMessage { Text = "Captive dependency error detected" },
                FullDescription = new SarifMessage
                {
                    Text = "A longer-lived service holds a reference to a shorter-lived service, which can cause runtime errors."
                },
                DefaultConfiguration = new SarifConfiguration { Level = "error" }
            },
            new SarifRule
            {
                Id = "CG002",
                Name = "CaptiveDependencyWarning",
                ShortDescription = new SarifMessage { Text = "Captive dependency warning detected" },
                FullDescription = new SarifMessage
                {
                    Text = "A service may be holding a reference to a shorter-lived service."
                },
                DefaultConfiguration = new SarifConfiguration { Level = "warning" }
            },
            new SarifRule
            {
                Id = "CG003",
                Name = "LifecyclePromotion",
                ShortDescription = new SarifMessage { Text = "Lifecycle promotion recommended" },
                FullDescription = new SarifMessage
                {
                    Text = "A service can be promoted to a longer lifecycle for better performance."
                },
                DefaultConfiguration = new SarifConfiguration { Level = "note" }
            }
        ];
    }

    /// <summary>
    /// Emits violations first, in list order, then the recommendations with HasChange, so result
    /// order follows the analysis lists.
    /// </summary>
    private static List<SarifResult> CreateSarifResults(AnalysisResult result)
    {
        var results = new List<SarifResult>();

        foreach (var violation in result.Violations)
        {
            // Only Error maps to CG001 at error level. Every other severity value falls into CG002
            // at warning level, so any severity besides Error and Warning appears here although
            // the console and HTML reports list neither.
            var ruleId = violation.Severity == ViolationSeverity.Error ? "CG001" : "CG002";
            var level = violation.Severity == ViolationSeverity.Error ? "error" : "warning";

            // Each violation result points at the captor service's location, not the captive one.
            results.Add(new SarifResult
            {
                RuleId = ruleId,
                Level = level,
                Message = new SarifMessage { Text = violation.GetDescription() },
                Locations = CreateLocations(violation.CaptorService.Location)
            });
        }

        foreach (var rec in result.Recommendations.Where(r => r.HasChange))
        {
            // Recommendation results use GetDetailedDescription, a different text from the reason
            // shown in the other formats.
            results.Add(new SarifResult
            {
                RuleId = "CG003",
                Level = "note",
                Message = new SarifMessage { Text = rec.GetDetailedDescription() },
                Locations = CreateLocations(rec.Service.Location)
            });
        }

        return results;
    }

    private static List<SarifLocation>? CreateLocations(Microsoft.CodeAnalysis.Location? location)
    {
        if (location?.SourceTree == null)
        {
            return null;
        }

        // The line span supplies both the file path used as the artifact URI and the start and end
        // positions of the region.
        var lineSpan = location.GetLineSpan();

        return
        [
            new SarifLocation
            {
                PhysicalLocation = new SarifPhysicalLocation
                {
                    ArtifactLocation = new SarifArtifactLocation
                    {
                        Uri = lineSpan.Path
                    },
                    Region = new SarifRegion
                    {
                        StartLine = lineSpan.StartLinePosition.Line + 1,
                        StartColumn = lineSpan.StartLinePosition.Character + 1,
                        EndLine = lineSpan.EndLinePosition.Line + 1,
                        EndColumn = lineSpan.EndLinePosition.Character + 1
                    }
                }
            }
        ];
    }

    #endregion

    #region HTML Report

    /// <summary>
    /// Computes all counts and filtered lists up front so the stat cards and the sections below
    /// agree. Here the error and warning numbers come from filtering Violations, not from the
    /// result's counters used by the console report.
    /// </summary>
    private static string GenerateHtmlReport(AnalysisResult result)
    {
        var sb = new StringBuilder();

        var transientCount = result.Registrations.Count(r => r.CurrentLifetime == ServiceLifetime.Transient);
        var scopedCount = result.Registrations.Count(r => r.CurrentLifetime == ServiceLifetime.Scoped);
        var singletonCount = result.Registrations.Count(r => r.CurrentLifetime == ServiceLifetime.Singleton);

        var errors = result.Violations.Where(v => v.Severity == ViolationSeverity.Error).ToList();
        var warnings = result.Violations.Where(v => v.Severity == ViolationSeverity.Warning).ToList();
        var promotions = result.Recommendations.Where(r => r.HasChange).ToList();

        // The head and stylesheet are a raw literal without interpolation, so the CSS braces need
        // no escaping.
        sb.AppendLine("""
<!DOCTYPE html>
<html lang="en">
<head>
    <meta charset="UTF-8">
    <meta name="viewport" content="width=device-width, initial-scale=1.0">
    <title>CodeGuard DI Lifecycle Audit Report</title>
    <style>
        :root {
            --bg-primary: #1a1a2e;
            --bg-secondary: #16213e;
            --bg-card: #0f3460;
            --text-primary: #eaeaea;
            --text-secondary: #a0a0a0;
            --accent-blue: #4a9eff;
            --accent-green: #4ade80;
            --accent-yellow: #fbbf24;
            --accent-red: #f87171;
            --accent-purple: #a78bfa;
        }
        * { box-sizing: border-box; margin: 0; padding: 0; }
        body {
            font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif;
            background: var(--bg-primary);
            color: var(--text-primary);
            line-height: 1.6;
            padding: 2rem;
        }
        .container { max-width: 1200px; margin: 0 auto; }
        h1 {
            font-size: 2rem;
            margin-bottom: 0.5rem;
            background: linear-gradient(90deg, var(--accent-blue), var(--accent-purple));
            -webkit-background-clip: text;
            -webkit-text-fill-color: transparent;
        }
        .timestamp { color: var(--text-secondary); margin-bottom: 2rem; }
        .summary-grid {
            display: grid;
            grid-template-columns: repeat(auto-fit, minmax(150px, 1fr));
            gap: 1rem;
            margin-bottom: 2rem;
        }
        .stat-card {
            background: var(--bg-card);
            padding: 1.5rem;
            border-radius: 12px;
            text-align: center;
        }
        .stat-value { font-size: 2rem; font-weight: bold; }
        .stat-label { color: var(--text-secondary); font-size: 0.875rem; }
        .stat-transient .stat-value { color: var(--accent-yellow); }
        .stat-scoped .stat-value { color: var(--accent-blue); }
        .stat-singleton .stat-value { color: var(--accent-purple); }
        .stat-errors .stat-value { color: var(--accent-red); }
        .stat-warnings .stat-value { color: var(--accent-yellow); }
        .stat-promotions .stat-value { color: var(--accent-green); }
        .section { margin-bottom: 2rem; }
        .section-title {
            font-size: 1.25rem;
            margin-bottom: 1rem;
            padding-bottom: 0.5rem;
            border-bottom: 2px solid var(--bg-card);
        }
        .card {
            background: var(--bg-secondary);
            border-radius: 8px;
            padding: 1rem;
            margin-bottom: 0.75rem;
            border-left: 4px solid var(--accent-blue);
        }
        .card.error { border-left-color: var(--accent-red); }
        .card.warning { border-left-color: var(--accent-yellow); }
        .card.promotion { border-left-color: var(--accent-green); }
        .card-title { font-weight: 600; margin-bottom: 0.5rem; }
        .card-detail { color: var(--text-secondary); font-size: 0.875rem; }
        .badge {
            display: inline-block;
            padding: 0.25rem 0.5rem;
            border-radius: 4px;
            font-size: 0.75rem;
            font-weight: 600;
            margin-right: 0.5rem;
        }
        .badge-error { background: var(--accent-red); color: #000; }
        .badge-warning { background: var(--accent-yellow); color: #000; }
        .badge-promotion { background: var(--accent-green); color: #000; }
        .lifetime-change {
            display: inline-flex;
            align-items: center;
            gap: 0.5rem;
            background: var(--bg-card);
            padding: 0.25rem 0.75rem;
            border-radius: 4px;
            font-family: monospace;
        }
        .arrow { color: var(--accent-green); }
        .success-message {
            background: var(--bg-card);
            padding: 2rem;
            border-radius: 12px;
            text-align: center;
            color: var(--accent-green);
        }
        .success-message svg { width: 48px; height: 48px; margin-bottom: 1rem; }
    </style>
</head>
<body>
    <div class="container">
        <h1>CodeGuard DI Lifecycle Audit</h1>
""");

        // The timestamp comes from the UTC clock at generation time, in 24-hour form.
        sb.AppendLine($"        <p class=\"timestamp\">Generated: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC</p>");

        sb.AppendLine("        <div class=\"summary-grid\">");
        // This interpolated raw literal uses single braces for its holes, which works because the
        // card markup contains no literal braces. It also closes the summary-grid div opened just
        // above.
        sb.AppendLine($"""
            <div class="stat-card">
                <div class="stat-value">{result.Registrations.Count}</div>
                <div class="stat-label">Total Services</div>
            </div>
            <div class="stat-card stat-transient">
                <div class="stat-value">{transientCount}</div>
                <div class="stat-label">Transient</div>
            </div>
            <div class="stat-card stat-scoped">
                <div class="stat-value">{scopedCount}</div>
                <div class="stat-label">Scoped</div>
            </div>
            <div class="stat-card stat-singleton">
                <div class="stat-value">{singletonCount}</div>
                <div class="stat-label">Singleton</div>
            </div>
            <div class="stat-card stat-errors">
                <div class="stat-value">{errors.Count}</div>
                <div class="stat-label">Errors</div>
            </div>
            <div class="stat-card stat-warnings">
                <div class="stat-value">{warnings.Count}</div>
                <div class="stat-label">Warnings</div>
            </div>
            <div class="stat-card stat-promotions">
                <div class="stat-value">{promotions.Count}</div>
                <div class="stat-label">Promotions</div>
            </div>
        </div>
""");

        // When there is nothing to report, the success block also closes the container, body and
        // html elements and returns, so the closing line at the end of the method is not written a
        // second time.
        if (errors.Count == 0 && warnings.Count == 0 && promotions.Count == 0)
        {
            sb.AppendLine("""
        <div class="success-message">
            <svg xmlns="http://www.w3.org/2000/svg" fill="none" viewBox="0 0 24 24" stroke="currentColor">
                <path stroke-linecap="round" stroke-linejoin="round" stroke-width="2" d="M9 12l2 2 4-4m6 2a9 9 0 11-18 0 9 9 0 0118 0z" />
            </svg>
            <h2>DI configuration is optimal</h2>
            <p>No issues found. Your dependency injection setup looks great!</p>
        </div>
    </div>
</body>
</html>
""");
            return sb.ToString();
        }

        // Errors
        if (errors.Count > 0)
        {
            // Display names and descriptions are HTML-encoded before insertion so characters such
            // as "<" in them show as text. The section div opened here is closed after the loop.
            sb.AppendLine("        <div class=\"section\">\n            <h2 class=\"section-title\">🚨 Errors</h2>");
            foreach (var error in errors)
            {
                sb.AppendLine($"""
        <div class="card error">
            <div class="card-title">
                <span class="badge badge-error">ERROR</span>
                {System.Net.WebUtility.HtmlEncode(error.CaptorService.GetDisplayName())} → {System.Net.WebUtility.HtmlEncode(error.CaptiveService.GetDisplayName())}
            </div>
            <div class="card-detail">{System.Net.WebUtility.HtmlEncode(error.GetDescription())}</div>
        </div>
""");
            }
            sb.AppendLine("            </div>");
        }

        // Warnings
        if (warnings.Count > 0)
        {
            sb.AppendLine("        <div class=\"section\">\n            <h2 class=\"section-title\">⚠\uFE0F Warnings</h2>");
            foreach (var warning in warnings)
            {
                sb.AppendLine($"""
        <div class="card warning">
            <div class="card-title">
                <span class="badge badge-warning">WARNING</span>
                {System.Net.WebUtility.HtmlEncode(warning.CaptorService.GetDisplayName())} → {System.Net.WebUtility.HtmlEncode(warning.CaptiveService.GetDisplayName())}
            </div>
            <div class="card-detail">{System.Net.WebUtility.HtmlEncode(warning.GetDescription())}</div>
        </div>
""");
            }
            sb.AppendLine("            </div>");
        }

        // Promotions
        if (promotions.Count > 0)
        {
            sb.AppendLine("        <div class=\"section\">\n            <h2 class=\"section-title\">📈 Recommended Promotions</h2>");
            foreach (var promo in promotions)
            {
                // Same choice as the console report: joined reasoning steps when any exist,
                // otherwise the fixed reason text. The result is HTML-encoded like the service
                // name.
                var description = promo.ReasoningSteps.Count > 0
                    ? string.Join("; ", promo.ReasoningSteps)
                    : GetReasonDescription(promo.Reason);

                // Lifetimes are inserted by their enum member names.
                sb.AppendLine($"""
        <div class="card promotion">
            <div class="card-title">
                <span class="badge badge-promotion">PROMOTE</span>
                {System.Net.WebUtility.HtmlEncode(promo.Service.GetDisplayName())}
            </div>
            <div class="lifetime-change">
                {promo.CurrentLifetime} <span class="arrow">→</span> {promo.RecommendedLifetime}
            </div>
            <div class="card-detail" style="margin-top: 0.5rem;">{System.Net.WebUtility.HtmlEncode(description)}</div>
        </div>
""");
            }
            sb.AppendLine("            </div>");
        }

        // Closes the container div and the document; only the path with at least one section
        // reaches this line.
        sb.AppendLine("    </div>\n</body>\n</html>");

        return sb.ToString();
    }

    #endregion
}
