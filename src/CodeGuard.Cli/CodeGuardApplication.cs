/*
 * Runs a whole audit from raw arguments to an exit code. RunAsync parses the arguments, and
 * AnalyzeAsync loads a solution or project and passes it through registration scanning, graph
 * building, entry-point detection, statelessness analysis, scope-infection detection,
 * captive-dependency detection and promotion calculation. The resulting AnalysisResult becomes a
 * report, written to a file or to the output writer. When rewriting is requested and some
 * recommendation has a change, the loaded solution and the recommendations go to the code
 * rewriter. All console text goes through the two injected writers, so callers of the public
 * constructor can capture it.
 */
using CodeGuard.Core.Analyzers;
using CodeGuard.Core.EntryPoint;
using CodeGuard.Core.Graph;
using CodeGuard.Core.Loader;
using CodeGuard.Core.Promotion;
using CodeGuard.Core.Registration;
using CodeGuard.Core.Report;
using CodeGuard.Core.Rewriter;
using Microsoft.CodeAnalysis;

namespace CodeGuard.Cli;

/// <summary>
/// Main application orchestration for CodeGuard analysis.
/// </summary>
public sealed class CodeGuardApplication : ICodeGuardApplication
{
    private readonly ISolutionLoader _solutionLoader;
    private readonly IRegistrationScanner _registrationScanner;
    private readonly IDependencyGraphBuilder _graphBuilder;
    private readonly IEntryPointDetector _entryPointDetector;
    private readonly IStatelessnessAnalyzer _statelessnessAnalyzer;
    private readonly IScopeInfectionDetector _scopeInfectionDetector;
    private readonly ICaptiveDependencyDetector _captiveDependencyDetector;
    private readonly IPromotionEngine _promotionEngine;
    private readonly IReportGenerator _reportGenerator;
    private readonly ICodeRewriter _codeRewriter;
    /// <summary>
    /// _output receives help, the report when no file is given, verbose progress and the rewrite
    /// summary; _errorOutput receives argument errors, load diagnostics and exception messages.
    /// </summary>
    private readonly TextWriter _output;
    private readonly TextWriter _errorOutput;

    /// <summary>
    /// Create with real dependencies.
    /// </summary>
    public CodeGuardApplication(
        ISolutionLoader solutionLoader,
        IRegistrationScanner registrationScanner,
        IDependencyGraphBuilder graphBuilder,
        IEntryPointDetector entryPointDetector,
        IStatelessnessAnalyzer statelessnessAnalyzer,
        IScopeInfectionDetector scopeInfectionDetector,
        ICaptiveDependencyDetector captiveDependencyDetector,
        IPromotionEngine promotionEngine,
        IReportGenerator reportGenerator,
        ICodeRewriter codeRewriter,
        TextWriter output,
        TextWriter errorOutput)
    {
        _solutionLoader = solutionLoader;
        _registrationScanner = registrationScanner;
        _graphBuilder = graphBuilder;
        _entryPointDetector = entryPointDetector;
        _statelessnessAnalyzer = statelessnessAnalyzer;
        _scopeInfectionDetector = scopeInfectionDetector;
        _captiveDependencyDetector = captiveDependencyDetector;
        _promotionEngine = promotionEngine;
        _reportGenerator = reportGenerator;
        _codeRewriter = codeRewriter;
        _output = output;
        _errorOutput = errorOutput;
    }

    /// <summary>
    /// Create with production defaults.
    /// </summary>
    public static CodeGuardApplication CreateDefault()
    {
        // Every dependency is a concrete Core type and the writers are the process console
        // streams; the public constructor accepts substitutes for any of them.
        return new CodeGuardApplication(
            new SolutionLoader(),
            new RegistrationScanner(),
            new DependencyGraphBuilder(),
            new EntryPointDetector(),
            new StatelessnessAnalyzer(),
            new ScopeInfectionDetector(),
            new CaptiveDependencyDetector(),
            new PromotionEngine(),
            new ReportGenerator(),
            new CodeRewriter(),
            Console.Out,
            Console.Error);
    }

    /// <summary>
    /// Run CodeGuard with the given arguments.
    /// </summary>
    public async Task<int> RunAsync(string[] args, CancellationToken ct = default)
    {
        // Any exception escaping the steps below, including cancellation through ct, ends with a
        // one-line message on the error writer and exit code 2; the two specific catches must come
        // before the general Exception catch.
        try
        {
            var parseResult = CommandLineParser.Parse(args);
            // ParseResult factories set only one field, so at most one of IsHelp and IsError
            // holds; help, including an empty argument list, goes to normal output and exits with
            // 0.
            if (parseResult.IsHelp)
            {
                await _output.WriteLineAsync(parseResult.HelpText);
                return 0;
            }
            if (parseResult.IsError)
            {
                await _errorOutput.WriteLineAsync($"Error: {parseResult.ErrorMessage}");
                await _errorOutput.WriteLineAsync();
                // After an argument error the full usage text follows on the error writer,
                // separated from the message by a blank line.
                await _errorOutput.WriteLineAsync(CommandLineParser.GetHelpText());
                return 2;
            }

            // Options is non-null here because only ParseResult.Success sets it, and both other
            // outcomes have already returned.
            var options = parseResult.Options!;
            var result = await AnalyzeAsync(options, ct);

            // The report is produced and written before load diagnostics and rewriting, so it is
            // already out even if rewriting later throws.
            var reportOutput = await _reportGenerator.GenerateAsync(result, options.Format, ct);

            if (!string.IsNullOrEmpty(options.OutputPath))
            {
                // An existing file is overwritten; a missing directory raises an exception that
                // the general catch turns into exit code 2.
                await File.WriteAllTextAsync(options.OutputPath, reportOutput, ct);
                await LogVerboseAsync(options, $"Report written to: {options.OutputPath}");
            }
            else
            {
                await _output.WriteLineAsync(reportOutput);
            }

            // A failed load is reported as an error, one line per load diagnostic.
            if (!result.LoadResult.IsSuccess)
            {
                foreach (var diag in result.LoadResult.Diagnostics)
                {
                    await _errorOutput.WriteLineAsync($"Error: {diag.GetMessage()}");
                }
            }

            // Perform code rewriting if requested
            if (options.Rewrite && result.Recommendations.Any(static r => r.HasChange))
            {
                // A failed load yields no recommendations, so Any is false and rewriting never
                // starts without a loaded solution.
                await RewriteCodeAsync(result, options, ct);
            }

            // The exit code reflects only the analysis result, not whether rewriting modified
            // anything.
            return DetermineExitCode(result);
        }
        catch (OperationCanceledException)
        {
            await _errorOutput.WriteLineAsync("Analysis cancelled.");
            return 2;
        }
        catch (FileNotFoundException ex)
        {
            await _errorOutput.WriteLineAsync($"File not found: {ex.FileName}");
            return 2;
        }
        catch (Exception ex)
        {
            await _errorOutput.WriteLineAsync($"Unexpected error: {ex.Message}");
            return 2;
        }
    }

    /// <summary>
    /// The steps run strictly in order on one graph: registrations feed the graph, scope infections
    /// feed both captive-dependency detection and promotion, and statelessness results feed only
    /// promotion.
    /// </summary>
    private async Task<AnalysisResult> AnalyzeAsync(CodeGuardOptions options, CancellationToken ct)
    {
        // Step 1: Load solution/project
        await LogVerboseAsync(options, $"Loading: {options.Path}");
        // LoadAsync chooses solution or project loading from the file extension; an unknown
        // extension comes back as a failed result rather than an exception.
        var loadResult = await LoadAsync(options.Path, ct);

        // A failed load still yields a result carrying the load diagnostics and empty collections,
        // so the report runs unchanged on it; RunAsync reports the diagnostics as errors.
        if (!loadResult.IsSuccess || loadResult.Solution == null)
        {
            return new AnalysisResult(
                loadResult,
                Array.Empty<ServiceRegistration>(),
                new DependencyGraph(),
                Array.Empty<CaptiveDependencyViolation>(),
                Array.Empty<PromotionRecommendation>());
        }

        var solution = loadResult.Solution;

        if (options.Verbose)
            await _output.WriteLineAsync($"Loaded {loadResult.ProjectCount} projects, {loadResult.DocumentCount} documents");

        if (options.Verbose && loadResult.Diagnostics.Any())
        {
            await _output.WriteLineAsync($"Workspace diagnostics ({loadResult.Diagnostics.Count}):");
            // At most ten diagnostics are listed; with 14 diagnostics the output shows ten lines
            // and then "... and 4 more".
            foreach (var diag in loadResult.Diagnostics.Take(10))
            {
                await _output.WriteLineAsync($"  [{diag.Severity}] {diag.GetMessage()}");
            }
            if (loadResult.Diagnostics.Count > 10)
            {
                await _output.WriteLineAsync($"  ... and {loadResult.Diagnostics.Count - 10} more");
            }
        }

        // Step 2: Scan for service registrations
        await LogVerboseAsync(options, "Scanning for service registrations...");
        var registrations = await _registrationScanner.ScanAsync(solution, ct);
        await LogVerboseAsync(options, $"Found {registrations.Count} service registrations");

        // Step 3: Build dependency graph
        await LogVerboseAsync(options, "Building dependency graph...");
        var graph = await _graphBuilder.BuildAsync(solution, registrations, ct);

        // Step 4: Detect entry points
        await LogVerboseAsync(options, "Detecting entry points...");
        await _entryPointDetector.DetectAsync(solution, graph, ct);

        // Step 5: Analyze statelessness
        await LogVerboseAsync(options, "Analyzing statelessness...");
        var statelessnessResults = await AnalyzeStatelessnessAsync(solution, graph, ct);

        // Step 6: Detect scope infections
        await LogVerboseAsync(options, "Detecting scope infections...");
        var infections = await _scopeInfectionDetector.DetectAsync(graph, ct);

        // Step 7: Detect captive dependencies
        await LogVerboseAsync(options, "Detecting captive dependencies...");
        // Detection here is synchronous and takes no token, so cancellation is not observed while
        // it runs.
        var violations = _captiveDependencyDetector.Detect(graph, infections);

        // Step 8: Calculate promotion recommendations
        await LogVerboseAsync(options, "Calculating promotion recommendations...");
        var recommendations = _promotionEngine.CalculatePromotions(
            graph,
            statelessnessResults,
            infections);

        return new AnalysisResult(
            loadResult,
            registrations,
            graph,
            violations,
            recommendations);
    }

    /// <summary>
    /// Returns an already completed task when not verbose, so callers can always await it and
    /// nothing is written.
    /// </summary>
    private Task LogVerboseAsync(CodeGuardOptions options, string message)
    {
        if (!options.Verbose)
            return Task.CompletedTask;

        return _output.WriteLineAsync(message);
    }

    private async Task<LoadResult> LoadAsync(string path, CancellationToken ct)
    {
        // The extension is lower-cased, so "App.SLN" loads as a solution; a path with no extension
        // yields an empty string and falls to the invalid-extension result.
        var ext = Path.GetExtension(path).ToLowerInvariant();

        return ext switch
        {
            ".sln" or ".slnx" => await _solutionLoader.LoadSolutionAsync(path, ct),
            ".csproj" => await _solutionLoader.LoadProjectAsync(path, ct),
            _ => CreateInvalidExtensionResult(path, ext)
        };
    }

    /// <summary>
    /// Builds a failed LoadResult with a null solution and this single error diagnostic, so
    /// AnalyzeAsync takes its failed-load path and RunAsync prints the message as an error.
    /// </summary>
    private static LoadResult CreateInvalidExtensionResult(string path, string extension)
    {
        var diag = Diagnostic.Create(
            new DiagnosticDescriptor(
                "CG0003",
                "Invalid File Extension",
                "{0}",
                "CodeGuard.Cli",
                DiagnosticSeverity.Error,
                isEnabledByDefault: true),
            Location.None,
            $"Invalid file extension '{extension}'. Expected .sln, .slnx, or .csproj");
        return new LoadResult(null, [diag], 0, 0, false);
    }

    /// <summary>
    /// Produces one entry per graph node whose implementation type has source in the solution;
    /// nodes without a semantic model simply have no key in the map.
    /// </summary>
    private async Task<Dictionary<ServiceNode, StatelessnessResult>> AnalyzeStatelessnessAsync(
        Solution solution,
        DependencyGraph graph,
        CancellationToken ct)
    {
        var results = new Dictionary<ServiceNode, StatelessnessResult>();

        foreach (var node in graph.Nodes.Values)
        {
            // Checked per node because each iteration may await document compilation, which can be
            // slow on large solutions.
            ct.ThrowIfCancellationRequested();

            // Find the semantic model for the implementation type
            var model = await FindSemanticModelAsync(solution, node.ImplementationType, ct);
            // Types with no source tree in this solution, such as those coming from metadata
            // references, are skipped instead of failing the run.
            if (model == null)
                continue;

            var statelessness = await _statelessnessAnalyzer.AnalyzeAsync(node.ImplementationType, model, ct);
            results[node] = statelessness;
        }

        return results;
    }

    /// <summary>
    /// Rewrite service registrations according to the recommendations.
    /// </summary>
    private async Task RewriteCodeAsync(
        AnalysisResult result,
        CodeGuardOptions options,
        CancellationToken ct)
    {
        // A solution is needed to map recommendations back to source documents; without one
        // nothing is rewritten and no summary is printed.
        if (result.LoadResult.Solution == null)
            return;

        await LogVerboseAsync(options, "Rewriting service registrations...");

        var rewriteResult = await _codeRewriter.RewriteAsync(
            result.LoadResult.Solution,
            result.Recommendations,
            ct);

        // The summary is printed even without --verbose, so a rewrite always reports its counts.
        await _output.WriteLineAsync($"Rewrite complete: {rewriteResult.ModifiedRegistrations} modified, {rewriteResult.SkippedRegistrations} skipped");

        // Backup paths are listed only in verbose mode.
        if (rewriteResult.BackupPaths.Count > 0 && options.Verbose)
        {
            await _output.WriteLineAsync("Backup files created:");
            foreach (var backup in rewriteResult.BackupPaths)
            {
                await _output.WriteLineAsync($"  {backup}");
            }
        }
    }

    /// <summary>
    /// Returns the semantic model of the first location of the type that maps to a document in this
    /// solution; for a partial type spread across files, only that first file's model is used;
    /// returns null if no location qualifies.
    /// </summary>
    private static async Task<SemanticModel?> FindSemanticModelAsync(
        Solution solution,
        INamedTypeSymbol type,
        CancellationToken ct)
    {
        foreach (var location in type.Locations)
        {
            if (location.SourceTree == null)
                continue;

            var docId = solution.GetDocumentId(location.SourceTree);
            if (docId == null)
                continue;

            var doc = solution.GetDocument(docId);
            if (doc == null)
                continue;

            return await doc.GetSemanticModelAsync(ct);
        }

        return null;
    }

    public static int DetermineExitCode(AnalysisResult result)
    {
        // A failed load exits with 2, as do errors, which outrank warnings: a result with both
        // exits with 2.
        if (!result.LoadResult.IsSuccess || result.HasErrors)
            return 2;
        if (result.HasWarnings)
            return 1;
        // Zero only when the load succeeded and the result has neither errors nor warnings,
        // matching the exit codes listed in the help text.
        return 0;
    }
}
