/*
 * Four report output formats; Console, valued zero, is the default.
 */
namespace CodeGuard.Core.Report;

public enum ReportFormat
{
    Console,
    Json,
    Sarif,
    Html
}
