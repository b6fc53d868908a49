namespace CodeGuard.Cli;

/// <summary>
/// Runs one CodeGuard invocation from its command-line arguments.
/// </summary>
public interface ICodeGuardApplication
{
    /// <summary>
    /// Returns the process exit code: 0, 1 or 2.
    /// </summary>
    Task<int> RunAsync(string[] args, CancellationToken ct = default);
}
