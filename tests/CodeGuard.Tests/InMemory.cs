/*
 * Builds single-document solutions in memory and runs the application's analysis steps on them, so
 * tests can check each stage without loading projects from disk. Code wraps registration
 * statements in a Configure method on an IServiceCollection declared in the same text, using
 * double-brace interpolation so braces in the inserted code stay literal. Solution compiles that
 * text as a class library, and GraphAsync scans registrations and builds the graph. AnalyzeAsync
 * adds a statelessness result for every node, plus the scope infections.
 */
using CodeGuard.Core.Analyzers;
using CodeGuard.Core.Graph;
using CodeGuard.Core.Registration;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Text;

namespace CodeGuard.Tests;

/// <summary>
/// One-document AdhocWorkspace solutions compiled against the runtime's assemblies, and the
/// analysis steps CodeGuardApplication runs on a loaded solution.
/// </summary>
internal static class InMemory
{
    /// <summary>
    /// Takes every System.* assembly plus netstandard and mscorlib from the running runtime's
    /// folder; no ASP.NET Core or Entity Framework assembly is referenced, so tests declare such
    /// types in source.
    /// </summary>
    private static readonly MetadataReference[] References =
        Directory.GetFiles(Path.GetDirectoryName(typeof(object).Assembly.Location)!, "*.dll")
            .Where(path => Path.GetFileName(path) is var name && (name.StartsWith("System.") || name is "netstandard.dll" or "mscorlib.dll"))
            .Select(path => (MetadataReference)MetadataReference.CreateFromFile(path))
            .ToArray();

    /// <summary>
    /// Wraps registration statements in a Configure method beside the given type declarations.
    /// </summary>
    public static string Code(string registrations, string types = "") => $$"""
        public interface IServiceCollection { }
        public static class Startup
        {
            public static void Configure(IServiceCollection services)
            {
                {{registrations}}
            }
        }
        {{types}}
        """;

    /// <summary>
    /// Builds a one-project, one-document solution in a new AdhocWorkspace; filePath, when given,
    /// becomes the document's file path.
    /// </summary>
    public static Solution Solution(string source, string? filePath = null)
    {
        var projectId = ProjectId.CreateNewId();
        return new AdhocWorkspace().CurrentSolution
            .AddProject(projectId, "App", "App", LanguageNames.CSharp)
            .WithProjectCompilationOptions(projectId, new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary))
            .AddMetadataReferences(projectId, References)
            .AddDocument(DocumentId.CreateNewId(projectId), "App.cs", SourceText.From(source), filePath: filePath);
    }

    public static async Task<DependencyGraph> GraphAsync(Solution solution)
    {
        var registrations = await new RegistrationScanner().ScanAsync(solution);
        return await new DependencyGraphBuilder().BuildAsync(solution, registrations);
    }

    public static async Task<Analysis> AnalyzeAsync(string source, string? filePath = null)
    {
        var solution = Solution(source, filePath);
        var graph = await GraphAsync(solution);
        // Every node is analyzed with this one document's semantic model, which holds all the
        // source's declared types.
        var model = (await solution.Projects.Single().Documents.Single().GetSemanticModelAsync())!;
        var statelessness = new Dictionary<ServiceNode, StatelessnessResult>();
        foreach (var node in graph.Nodes.Values)
        {
            // A new analyzer is used for each node, and the dictionary keys on the node, so each
            // registration gets its own result.
            statelessness[node] = await new StatelessnessAnalyzer().AnalyzeAsync(node.ImplementationType, model);
        }
        var infections = await new ScopeInfectionDetector().DetectAsync(graph);
        return new Analysis(solution, graph, statelessness, infections);
    }

    /// <summary>
    /// Single throws when no node or several nodes share the implementation name, so test sources
    /// register each implementation once.
    /// </summary>
    public static ServiceNode Node(this DependencyGraph graph, string implementationName) =>
        graph.Nodes.Values.Single(n => n.ImplementationType.Name == implementationName);
}

/// <summary>
/// Bundles one run's solution, graph, per-node statelessness and infections for the assertions.
/// </summary>
internal sealed record Analysis(
    Solution Solution,
    DependencyGraph Graph,
    Dictionary<ServiceNode, StatelessnessResult> Statelessness,
    ScopeInfectionResult Infections);
