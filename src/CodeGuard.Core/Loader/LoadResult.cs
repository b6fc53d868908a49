using Microsoft.CodeAnalysis;

namespace CodeGuard.Core.Loader;

/// <summary>
/// Represents the result of loading a solution.
/// </summary>
public record LoadResult(
    Solution? Solution,
    IReadOnlyList<Diagnostic> Diagnostics,
    int ProjectCount,
    int DocumentCount,
    bool IsSuccess);
