/*
 * Loads a .sln, .slnx or single .csproj into a Roslyn Solution through an MSBuildWorkspace and
 * reports problems as diagnostics. Before any workspace is created, EnsureMsBuildRegistered
 * registers an MSBuild instance once per process. Each load clears the shared diagnostic list,
 * replaces the workspace and opens the projects. For .slnx files it parses the XML for project
 * paths and opens each one into the same workspace. It then appends compiler errors for every
 * project. Workspace failures and per-project problems are added to the list as they occur, while
 * validation and fatal errors return a separate result holding one error.
 */
using System.Xml.Linq;
using Microsoft.Build.Locator;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.MSBuild;

namespace CodeGuard.Core.Loader;

/// <summary>
/// Loads .sln, .slnx, and .csproj files as Roslyn Solutions.
/// </summary>
public sealed class SolutionLoader : ISolutionLoader, IDisposable
{
    /// <summary>
    /// Static, so registration is tracked per process and shared by every loader instance; it is
    /// read once outside the lock and checked again inside it, so only one thread performs
    /// registration.
    /// </summary>
    private static bool _msBuildRegistered;
    private static readonly object MsBuildLocatorLock = new();

    private MSBuildWorkspace? _workspace;
    private readonly List<Diagnostic> _diagnostics = [];

    /// <summary>
    /// Ensures MSBuildLocator is registered before using MSBuildWorkspace.
    /// </summary>
    public static void EnsureMsBuildRegistered()
    {
        if (_msBuildRegistered)
        {
            return;
        }

        lock (MsBuildLocatorLock)
        {
            if (_msBuildRegistered)
            {
                return;
            }

            // If MSBuild was already registered elsewhere in the process, nothing is registered
            // here, but the flag is still set so later calls return early.
            if (!MSBuildLocator.IsRegistered)
            {
                // When several instances exist, the one with the highest Version is chosen; with
                // none, the SDK defaults are used.
                var instances = MSBuildLocator.QueryVisualStudioInstances().ToList();
                if (instances.Count > 0)
                {
                    // Use the latest VS instance
                    var latestInstance = instances.OrderByDescending(i => i.Version).First();
                    MSBuildLocator.RegisterInstance(latestInstance);
                }
                else
                {
                    // Fall back to .NET SDK default
                    MSBuildLocator.RegisterDefaults();
                }
            }

            _msBuildRegistered = true;
        }
    }

    /// <inheritdoc />
    public async Task<LoadResult> LoadSolutionAsync(string solutionPath, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(solutionPath);

        // The list is shared with OnWorkspaceFailed and the .slnx helpers, so it must be cleared
        // before the workspace is created, or diagnostics from an earlier load would leak into
        // this result.
        _diagnostics.Clear();

        if (!File.Exists(solutionPath))
        {
            return CreateFailureResult($"Solution file not found: {solutionPath}");
        }

        // Lower-casing makes the check case-insensitive, so "App.SLN" is accepted.
        var extension = Path.GetExtension(solutionPath).ToLowerInvariant();
        if (extension is not ".sln" and not ".slnx")
        {
            return CreateFailureResult($"Invalid solution file extension '{extension}'. Expected .sln or .slnx");
        }

        try
        {
            EnsureMsBuildRegistered();
            // Every load creates a new workspace and disposes the one of the previous load.
            _workspace?.Dispose();
            _workspace = CreateWorkspace();

            Solution solution;

            if (extension == ".slnx")
            {
                // A failed .slnx result is returned as is; on success only its Solution is used,
                // and the project and document counts are recomputed below from that solution.
                var slnxResult = await LoadSlnxAsync(solutionPath, ct);
                if (!slnxResult.IsSuccess)
                {
                    return slnxResult;
                }
                solution = slnxResult.Solution!;
            }
            else
            {
                solution = await _workspace.OpenSolutionAsync(solutionPath, cancellationToken: ct);
            }

            // Count projects and documents
            var projectCount = solution.ProjectIds.Count;
            var documentCount = solution.Projects.Sum(p => p.Documents.Count());

            // Zero projects fails only when diagnostics were recorded; an empty solution with no
            // diagnostics is still reported as a success.
            if (projectCount == 0 && _diagnostics.Count > 0)
            {
                // No projects loaded - return with diagnostics
                return new LoadResult(solution, _diagnostics.ToList(), projectCount, documentCount, IsSuccess: false);
            }

            // Collect compilation errors for each project
            await CollectCompilationDiagnosticsAsync(solution, ct);

            // The returned list is a copy, so a later load clearing _diagnostics does not change
            // results already handed out.
            return new LoadResult(solution, _diagnostics.ToList(), projectCount, documentCount, IsSuccess: true);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller instead of becoming a failure result; every
            // other exception is turned into a single load-failure diagnostic.
            throw;
        }
        catch (Exception ex)
        {
            return CreateFailureResult($"Failed to load solution: {ex.Message}");
        }
    }

    /// <inheritdoc />
    public async Task<LoadResult> LoadProjectAsync(string projectPath, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(projectPath);

        _diagnostics.Clear();

        if (!File.Exists(projectPath))
        {
            return CreateFailureResult($"Project file not found: {projectPath}");
        }

        var extension = Path.GetExtension(projectPath).ToLowerInvariant();
        if (extension != ".csproj")
        {
            return CreateFailureResult($"Invalid project file extension '{extension}'. Expected .csproj");
        }

        try
        {
            EnsureMsBuildRegistered();
            _workspace?.Dispose();
            _workspace = CreateWorkspace();

            var project = await _workspace.OpenProjectAsync(projectPath, cancellationToken: ct);
            var solution = project.Solution;

            // Collect compilation errors
            await CollectCompilationDiagnosticsAsync(solution, ct);

            // The project count is fixed at 1 and documents are counted for the opened project
            // only, while compiler errors were gathered for every project in its solution.
            return new LoadResult(solution, _diagnostics.ToList(), 1, project.Documents.Count(), IsSuccess: true);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return CreateFailureResult($"Failed to load project: {ex.Message}");
        }
    }

    private async Task<LoadResult> LoadSlnxAsync(string slnxPath, CancellationToken ct)
    {
        try
        {
            // GetDirectoryName returns null for a root path, in which case relative project paths
            // resolve against the current directory.
            var solutionDir = Path.GetDirectoryName(slnxPath) ?? ".";
            var projectPaths = ParseSlnxFile(slnxPath, solutionDir);

            if (projectPaths.Count == 0)
            {
                return CreateFailureResult($"No projects found in .slnx file: {slnxPath}");
            }

            // Create a combined solution from all projects
            Solution? solution = null;
            var loadedCount = 0;

            foreach (var projectPath in projectPaths)
            {
                ct.ThrowIfCancellationRequested();

                if (!File.Exists(projectPath))
                {
                    AddWarningDiagnostic($"Project file not found: {projectPath}");
                    continue;
                }

                try
                {
                    // project.Solution is the workspace's solution after this open, so the last
                    // successful assignment holds every project opened into this workspace so far.
                    var project = await _workspace!.OpenProjectAsync(projectPath, cancellationToken: ct);
                    solution = project.Solution;
                    loadedCount++;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // One bad project only adds a warning; the loop continues with the rest.
                    AddWarningDiagnostic($"Failed to load project '{Path.GetFileName(projectPath)}': {ex.Message}");
                }
            }

            // Null here means no listed project could be opened, whether missing or failing.
            if (solution is null)
            {
                return CreateFailureResult($"Failed to load any projects from .slnx file: {slnxPath}");
            }

            var documentCount = solution.Projects.Sum(p => p.Documents.Count());
            return new LoadResult(solution, _diagnostics.ToList(), loadedCount, documentCount, IsSuccess: true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return CreateFailureResult($"Failed to parse .slnx file: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns absolute paths of .csproj entries only; parse errors add a warning and return what
    /// was collected so far. If that is nothing, the caller's failure result carries only its own
    /// message, not the warning.
    /// </summary>
    private List<string> ParseSlnxFile(string slnxPath, string solutionDir)
    {
        var projectPaths = new List<string>();

        try
        {
            var doc = XDocument.Load(slnxPath);
            var root = doc.Root;

            if (root is null)
            {
                return projectPaths;
            }

            // .slnx format: <Project Path="..." /> elements
            foreach (var element in root.Descendants().Where(e => e.Name.LocalName == "Project"))
            {
                var pathAttr = element.Attribute("Path");
                if (pathAttr is not null)
                {
                    var relativePath = pathAttr.Value;

                    // Skip solution folders
                    var typeAttr = element.Attribute("Type");
                    if (typeAttr?.Value == "SolutionFolder" ||
                        typeAttr?.Value == "{2150E333-8FDC-42A3-9474-1A3956D46DE8}")
                    {
                        continue;
                    }

                    // Only include .csproj files
                    if (relativePath.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase))
                    {
                        // Relative paths are resolved against the solution's directory, not the
                        // process's current directory; for example "src/A/A.csproj" next to
                        // /repo/x.slnx becomes /repo/src/A/A.csproj.
                        var absolutePath = Path.GetFullPath(Path.Combine(solutionDir, relativePath));
                        projectPaths.Add(absolutePath);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            AddWarningDiagnostic($"Error parsing .slnx file: {ex.Message}");
        }

        return projectPaths;
    }

    private MSBuildWorkspace CreateWorkspace()
    {
        var workspace = MSBuildWorkspace.Create();

        // Register failure handler
        workspace.RegisterWorkspaceFailedHandler(OnWorkspaceFailed);

        return workspace;
    }

    private void OnWorkspaceFailed(WorkspaceDiagnosticEventArgs e)
    {
        // Only Failure-kind workspace diagnostics become errors; every other kind is downgraded to
        // a warning.
        var severity = e.Diagnostic.Kind == WorkspaceDiagnosticKind.Failure
            ? DiagnosticSeverity.Error
            : DiagnosticSeverity.Warning;

        // The "{0}" format passes the workspace message through unchanged; Location.None is used
        // because these issues have no source position.
        var descriptor = new DiagnosticDescriptor(
            "CG0001",
            "Workspace Load Issue",
            "{0}",
            "CodeGuard.Loader",
            severity,
            isEnabledByDefault: true);

        var diagnostic = Diagnostic.Create(descriptor, Location.None, e.Diagnostic.Message);
        _diagnostics.Add(diagnostic);
    }

    private async Task CollectCompilationDiagnosticsAsync(Solution solution, CancellationToken ct)
    {
        foreach (var project in solution.Projects)
        {
            ct.ThrowIfCancellationRequested();

            // Projects that yield no compilation are skipped without a diagnostic.
            var compilation = await project.GetCompilationAsync(ct);
            if (compilation is null)
            {
                continue;
            }

            // Only error-severity compiler diagnostics are kept; warnings and info are left out of
            // the result.
            var projectDiagnostics = compilation.GetDiagnostics(ct)
                .Where(d => d.Severity == DiagnosticSeverity.Error);

            _diagnostics.AddRange(projectDiagnostics);
        }
    }

    private void AddWarningDiagnostic(string message)
    {
        var descriptor = new DiagnosticDescriptor(
            "CG0004",
            "Load Warning",
            "{0}",
            "CodeGuard.Loader",
            DiagnosticSeverity.Warning,
            isEnabledByDefault: true);

        _diagnostics.Add(Diagnostic.Create(descriptor, Location.None, message));
    }

    /// <summary>
    /// Builds a result with no solution, zero counts and just this one error, without including
    /// anything already gathered in _diagnostics.
    /// </summary>
    private LoadResult CreateFailureResult(string message)
    {
        var descriptor = new DiagnosticDescriptor(
            "CG0002",
            "Load Failure",
            "{0}",
            "CodeGuard.Loader",
            DiagnosticSeverity.Error,
            isEnabledByDefault: true);

        var diagnostics = new[] { Diagnostic.Create(descriptor, Location.None, message) };
        return new LoadResult(null, diagnostics, 0, 0, IsSuccess: false);
    }

    /// <summary>
    /// Releases resources used by the loader.
    /// </summary>
    public void Dispose()
    {
        // Nulling the field makes repeated Dispose calls harmless, and a later load simply creates
        // a new workspace.
        _workspace?.Dispose();
        _workspace = null;
    }
}
