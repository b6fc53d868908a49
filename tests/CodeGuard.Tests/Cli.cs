/*
 * Builds CodeGuardApplication by hand from each pipeline stage and two StringWriters, so a test
 * can read the exit code, standard output and error text of one run. It also finds the repository
 * from the test binaries. It prepares temporary project folders, either a copy of the WebShop
 * example or a generated one-file class library, which runs may load or rewrite without touching
 * the repository.
 */
using CodeGuard.Cli;
using CodeGuard.Core.Analyzers;
using CodeGuard.Core.EntryPoint;
using CodeGuard.Core.Graph;
using CodeGuard.Core.Loader;
using CodeGuard.Core.Promotion;
using CodeGuard.Core.Registration;
using CodeGuard.Core.Report;
using CodeGuard.Core.Rewriter;

namespace CodeGuard.Tests;

/// <summary>
/// Runs CodeGuardApplication built from the same classes as CreateDefault, capturing both outputs.
/// </summary>
internal static class Cli
{
    public static string RepoRoot { get; } = FindRepoRoot();

    public static string WebShop => Path.Combine(RepoRoot, "examples", "WebShop", "WebShop.csproj");

    public static async Task<(int Exit, string Out, string Err)> RunAsync(params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        var app = new CodeGuardApplication(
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
            output,
            error);
        var exit = await app.RunAsync(args);
        return (exit, output.ToString(), error.ToString());
    }

    /// <summary>
    /// Copies the example project into a new temporary folder and returns that folder.
    /// </summary>
    public static string CopyWebShop()
    {
        var source = Path.GetDirectoryName(WebShop)!;
        var target = Directory.CreateTempSubdirectory("codeguard-").FullName;
        // Directory.GetFiles is not recursive, so only files directly in the example folder are
        // copied: the project file and its sources.
        foreach (var file in Directory.GetFiles(source))
        {
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
        }
        return target;
    }

    /// <summary>
    /// Writes a one-file class library holding the given code into a new temporary folder and
    /// returns the project's path.
    /// </summary>
    public static string WriteProject(string code)
    {
        var folder = Directory.CreateTempSubdirectory("codeguard-").FullName;
        File.WriteAllText(Path.Combine(folder, "App.cs"), code);
        var project = Path.Combine(folder, "App.csproj");
        // A minimal SDK-style project with no package references, so the written code may use only
        // what the target framework provides by default.
        File.WriteAllText(project, """
            <Project Sdk="Microsoft.NET.Sdk">
              <PropertyGroup>
                <TargetFramework>net10.0</TargetFramework>
              </PropertyGroup>
            </Project>
            """);
        return project;
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output folder to the first one holding CodeGuard.slnx; that file
        // must exist in some ancestor, since Parent becomes null past the root.
        while (!File.Exists(Path.Combine(dir.FullName, "CodeGuard.slnx")))
        {
            dir = dir.Parent!;
        }
        return dir.FullName;
    }
}
