namespace CodeGuard.Core.Rewriter;

/// <summary>
/// Result of applying rewrites to a solution.
/// </summary>
public sealed record RewriteResult(
    int ModifiedRegistrations,
    int SkippedRegistrations,
    IReadOnlyList<string> BackupPaths,
    IReadOnlyList<RewriteSkip> Skips)
{
    /// <summary>
    /// Empty result indicating no changes were made.
    /// </summary>
    public static RewriteResult Empty => new(0, 0, [], []);
}
