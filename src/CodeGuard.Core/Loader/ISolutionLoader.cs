namespace CodeGuard.Core.Loader;

/// <summary>
/// Interface for solution and project loading operations.
/// </summary>
public interface ISolutionLoader
{
    /// <summary>
    /// Loads a solution file (.sln or .slnx) and returns a Roslyn Solution.
    /// </summary>
    /// <param name="solutionPath">Path to the solution file.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Load result containing the solution or error information.</returns>
    Task<LoadResult> LoadSolutionAsync(string solutionPath, CancellationToken ct = default);

    /// <summary>
    /// Loads a single project file (.csproj) and returns a Roslyn Solution.
    /// </summary>
    /// <param name="projectPath">Path to the project file (.csproj).</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Load result containing the solution or error information.</returns>
    Task<LoadResult> LoadProjectAsync(string projectPath, CancellationToken ct = default);
}
