using CodeGuard.Core.Report;

namespace CodeGuard.Cli;

/// <summary>
/// Configuration options for a CodeGuard analysis run.
/// </summary>
public sealed record CodeGuardOptions
{
    /// <summary>
    /// Path to the solution (.sln) or project (.csproj) file to analyze.
    /// </summary>
    public required string Path { get; init; }

    /// <summary>
    /// Output format for the report.
    /// </summary>
    public ReportFormat Format { get; init; }

    /// <summary>
    /// Optional file path to write the report output. When specified, the report
    /// is written to this file instead of standard output.
    /// </summary>
    public string? OutputPath { get; init; }

    /// <summary>
    /// Whether to enable verbose diagnostic output.
    /// </summary>
    public bool Verbose { get; init; }

    /// <summary>
    /// Whether to perform automatic code rewriting of service registrations.
    /// When true, CodeGuard will modify source files to update registration lifetimes.
    /// </summary>
    public bool Rewrite { get; init; }

    /// <summary>
    /// Whether help was requested.
    /// </summary>
    public bool ShowHelp { get; init; }
}
