/*
 * Runs the whole command line end to end against the WebShop example or generated projects. It
 * checks exit codes, text, JSON, SARIF and HTML output, the output-file option, verbose progress
 * and rewriting. Exit 2 follows an error-level finding, a bad argument or a failed load; exit 1
 * follows warnings only; exit 0 follows nothing to report, or usage. Tests that change files work
 * on temporary copies from Cli, so the example itself stays as shown.
 */
using System.Text.Json;

namespace CodeGuard.Tests;

public sealed class CliTests
{
    /// <summary>
    /// Expected text for the example's two captive findings; each arrow joins a service type to its
    /// implementation.
    /// </summary>
    private const string CaptiveError = "[ERROR] Singleton 'IPriceCache → PriceCache' depends on Scoped 'IOrderRepository → OrderRepository'";
    private const string CaptiveWarning = "[WARNING] Scoped 'IOrderService → OrderService' depends on Transient 'IShoppingCart → ShoppingCart'";

    [Fact]
    public async Task AuditOfExampleReportsSingletonHoldingScopedAsError()
    {
        var (exit, output, _) = await Cli.RunAsync(Cli.WebShop);

        // The example has a Singleton depending on a Scoped service, so exit code 2 signals the
        // error; progress lines appear only with --verbose.
        Assert.Equal(2, exit);
        Assert.Contains(CaptiveError, output);
        Assert.DoesNotContain("Scanning for service registrations...", output);
    }

    [Fact]
    public async Task NoArgumentsPrintsUsageAndExitsZero()
    {
        // With no arguments the usage text goes to standard output, and the run counts as a
        // success.
        var (exit, output, _) = await Cli.RunAsync();

        Assert.Equal(0, exit);
        Assert.Contains("Usage: dotnet codeguard <path> [options]", output);
    }

    [Fact]
    public async Task BadArgumentWritesErrorAndExitsTwo()
    {
        var (exit, output, error) = await Cli.RunAsync(Cli.WebShop, "--format", "xml");

        Assert.Equal(2, exit);
        // Argument errors go to the error writer, and nothing reaches standard output, not even
        // the summary.
        Assert.StartsWith("Error: Invalid format 'xml'", error);
        Assert.Empty(output);
    }

    [Fact]
    public async Task FailedLoadIsReportedAsError()
    {
        var (exit, output, error) = await Cli.RunAsync("missing.sln");

        Assert.Equal(2, exit);
        Assert.Equal("Error: Solution file not found: missing.sln", error.Trim());
        // A load failure still prints the summary to standard output, with zero projects, while
        // the message goes to the error writer.
        Assert.Contains("Projects loaded:    0", output);
    }

    [Fact]
    public async Task SlnxWithoutProjectsFailsToLoad()
    {
        // An .slnx root with no Project elements is a load failure rather than an empty audit.
        var slnx = Path.Combine(Directory.CreateTempSubdirectory("codeguard-").FullName, "Empty.slnx");
        await File.WriteAllTextAsync(slnx, "<Solution />");

        var (exit, _, error) = await Cli.RunAsync(slnx);

        Assert.Equal(2, exit);
        Assert.Equal($"Error: No projects found in .slnx file: {slnx}", error.Trim());
    }

    [Fact]
    public async Task SlnListingTheExampleIsAudited()
    {
        var folder = Cli.CopyWebShop();
        var sln = Path.Combine(folder, "WebShop.sln");
        // A minimal classic solution file listing the copied WebShop.csproj by a path relative to
        // the solution's folder.
        await File.WriteAllTextAsync(sln, """

            Microsoft Visual Studio Solution File, Format Version 12.00
            Project("{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}") = "WebShop", "WebShop.csproj", "{5D3B6E35-7F0A-4C43-9D6B-0A4F1E2B8C11}"
            EndProject
            """);

        var (exit, output, _) = await Cli.RunAsync(sln);

        Assert.Equal(2, exit);
        Assert.Contains("Projects loaded:    1", output);
        Assert.Contains(CaptiveError, output);
    }

    [Fact]
    public async Task SlnxSkipsSolutionFoldersAndWarnsOnMissingProjects()
    {
        var folder = Cli.CopyWebShop();
        var slnx = Path.Combine(folder, "WebShop.slnx");
        // The entries are a solution folder, which is skipped without a message, the real project,
        // and a path with no file behind it. That last one yields only a verbose warning while the
        // audit of the other project goes on.
        await File.WriteAllTextAsync(slnx, """
            <Solution>
              <Project Path="Docs/Docs.csproj" Type="SolutionFolder" />
              <Project Path="WebShop.csproj" />
              <Project Path="Missing/Missing.csproj" />
            </Solution>
            """);

        var (exit, output, _) = await Cli.RunAsync(slnx, "--verbose");

        Assert.Equal(2, exit);
        Assert.Contains(CaptiveError, output);
        Assert.Contains($"[Warning] Project file not found: {Path.Combine(folder, "Missing", "Missing.csproj")}", output);
        Assert.DoesNotContain("Docs.csproj", output);
    }

    [Fact]
    public async Task JsonReportMatchesTheExample()
    {
        var (_, output, _) = await Cli.RunAsync(Cli.WebShop, "--format", "json");

        var report = JsonDocument.Parse(output).RootElement;
        var summary = report.GetProperty("summary");
        // The example registers 7 services: Transient IShoppingCart, IClock and IPriceFormatter
        // (3), Scoped IOrderRepository and IOrderService (2), and Singleton IPriceCache and
        // IGreeting (2).
        Assert.Equal(
            [7, 3, 2, 2, 1, 1, 2],
            new[] { "totalServices", "transientCount", "scopedCount", "singletonCount", "errorCount", "warningCount", "promotionCount" }
                .Select(name => summary.GetProperty(name).GetInt32()));
        Assert.Equal(
            ["Error IPriceCache → PriceCache", "Warning IOrderService → OrderService"],
            report.GetProperty("violations").EnumerateArray()
                .Select(v => $"{v.GetProperty("severity")} {v.GetProperty("captorService")}"));
        // Only the two stateless Transients are recommended for promotion; ShoppingCart keeps its
        // item list and stays Transient.
        Assert.Equal(
            ["IClock → SystemClock Transient Singleton", "IPriceFormatter → PriceFormatter Transient Singleton"],
            report.GetProperty("recommendations").EnumerateArray()
                .Select(r => $"{r.GetProperty("service")} {r.GetProperty("currentLifetime")} {r.GetProperty("recommendedLifetime")}"));
    }

    [Fact]
    public async Task SarifReportRefersEachFindingToItsRule()
    {
        var (_, output, _) = await Cli.RunAsync(Cli.WebShop, "--format", "sarif");

        var run = JsonDocument.Parse(output).RootElement.GetProperty("runs")[0];
        // Three rules are declared, one for each finding kind: error, warning and promotion note.
        // Each promotion produces its own CG003 result.
        Assert.Equal(
            ["CG001", "CG002", "CG003"],
            run.GetProperty("tool").GetProperty("driver").GetProperty("rules").EnumerateArray().Select(r => r.GetProperty("id").GetString()));
        var results = run.GetProperty("results").EnumerateArray().ToList();
        Assert.Equal(
            ["CG001 error", "CG002 warning", "CG003 note", "CG003 note"],
            results.Select(r => $"{r.GetProperty("ruleId")} {r.GetProperty("level")}"));
        var region = results[0].GetProperty("locations")[0].GetProperty("physicalLocation").GetProperty("region");
        var programLines = await File.ReadAllLinesAsync(Path.Combine(Path.GetDirectoryName(Cli.WebShop)!, "Program.cs"));
        // Array.IndexOf is zero-based while SARIF lines start at 1, so the expected start line is
        // the index plus one; column 1 holds because the registration starts its line.
        Assert.Equal(Array.IndexOf(programLines, "services.AddSingleton<IPriceCache, PriceCache>();") + 1, region.GetProperty("startLine").GetInt32());
        Assert.Equal(1, region.GetProperty("startColumn").GetInt32());
    }

    [Fact]
    public async Task HtmlReportHasACardForEachFinding()
    {
        var (_, output, _) = await Cli.RunAsync(Cli.WebShop, "--format", "html");

        // Splitting on a marker and counting the parts after the first gives how often it occurs:
        // one error card, one warning card and two promotion cards.
        Assert.Single(output.Split("<div class=\"card error\">").Skip(1));
        Assert.Single(output.Split("<div class=\"card warning\">").Skip(1));
        Assert.Equal(2, output.Split("<div class=\"card promotion\">").Length - 1);
        // The error card spells out the dependency path from the Singleton down to the Scoped
        // service.
        Assert.Contains("IPriceCache → PriceCache → IOrderRepository → OrderRepository", output);
    }

    [Fact]
    public async Task ProjectWithNothingToReportExitsZeroWithTheOptimalPage()
    {
        // A project without any registrations produces no findings, so the HTML report shows its
        // optimal page and the run exits 0.
        var project = Cli.WriteProject("public sealed class Greeter { public string Greet() => \"hi\"; }");

        var (exit, output, _) = await Cli.RunAsync(project, "--format", "html");

        Assert.Equal(0, exit);
        Assert.Contains("<h2>DI configuration is optimal</h2>", output);
    }

    [Fact]
    public async Task OnlyWarningsExitWithOne()
    {
        // Buffer has a setter and so is stateful; the Scoped Holder's Transient dependency on it
        // is left as a warning with no error, giving exit 1.
        var project = Cli.WriteProject(InMemory.Code("""
            services.AddScoped<Holder>();
            services.AddTransient<Buffer>();
            """, """
            public sealed class Buffer { public int Size { get; set; } }
            public sealed class Holder { private readonly Buffer _buffer; public Holder(Buffer buffer) => _buffer = buffer; }
            """));

        var (exit, output, _) = await Cli.RunAsync(project);

        Assert.Equal(1, exit);
        // When a class is registered as itself, both sides of the arrow carry the same name.
        Assert.Contains("[WARNING] Scoped 'Holder → Holder' depends on Transient 'Buffer → Buffer'", output);
    }

    [Fact]
    public async Task OutputOptionWritesTheReportToTheFile()
    {
        var reportPath = Path.Combine(Directory.CreateTempSubdirectory("codeguard-").FullName, "report.txt");

        var (_, output, _) = await Cli.RunAsync(Cli.WebShop, "--output", reportPath);

        // With --output the report goes to the file, and standard output stays empty.
        Assert.Empty(output);
        Assert.Contains(CaptiveWarning, await File.ReadAllTextAsync(reportPath));
    }

    [Fact]
    public async Task RewritePromotesTheRegistrationsAndKeepsABackup()
    {
        var folder = Cli.CopyWebShop();
        var program = Path.Combine(folder, "Program.cs");
        var original = await File.ReadAllTextAsync(program);

        var (_, output, _) = await Cli.RunAsync(Path.Combine(folder, "WebShop.csproj"), "--rewrite");

        // Both promotions of the example are applied and none is skipped; the original text is
        // saved beside Program.cs with a .bak suffix.
        Assert.Contains("Rewrite complete: 2 modified, 0 skipped", output);
        Assert.Equal(original, await File.ReadAllTextAsync(program + ".bak"));
        // Only the method names of the two promoted registrations change; every other character of
        // the file is kept.
        Assert.Equal(
            original
                .Replace("AddTransient<IClock, SystemClock>", "AddSingleton<IClock, SystemClock>")
                .Replace("AddTransient<IPriceFormatter, PriceFormatter>", "AddSingleton<IPriceFormatter, PriceFormatter>"),
            await File.ReadAllTextAsync(program));
    }

    [Fact]
    public async Task VerboseRunPrintsProgress()
    {
        var (_, output, _) = await Cli.RunAsync(Cli.WebShop, "--verbose");

        // Verbose mode echoes the input path and reports the count of registrations, 7 for the
        // example.
        Assert.Contains($"Loading: {Cli.WebShop}", output);
        Assert.Contains("Found 7 service registrations", output);
        Assert.Contains("Calculating promotion recommendations...", output);
    }
}
