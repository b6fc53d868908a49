namespace CodeGuard.Cli;

/// <summary>
/// CodeGuard CLI entry point.
/// </summary>
public class Program
{
    /// <summary>
    /// The process exit code is the one returned by RunAsync: 0, 1 or 2.
    /// </summary>
    public static async Task<int> Main(string[] args) =>
        await CodeGuardApplication.CreateDefault().RunAsync(args);
}
