/*
 * Renders an AnalysisResult asynchronously as a string in the requested report format.
 */
namespace CodeGuard.Core.Report;

public interface IReportGenerator
{
    Task<string> GenerateAsync(AnalysisResult result, ReportFormat format, CancellationToken ct = default);
}
