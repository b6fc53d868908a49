/*
 * Runs analysis, promotion and rewriting end to end and checks that extension-method registrations
 * are left alone. The snippet is written to a temporary file, analysed and given promotion
 * recommendations before CodeRewriter runs. The asserts then check that nothing was modified, that
 * each call is reported as skipped with a fixed reason, and that the file on disk is unchanged.
 */
using CodeGuard.Core;
using CodeGuard.Core.Promotion;
using CodeGuard.Core.Rewriter;

namespace CodeGuard.Tests;

public sealed class RewriterTests
{
    [Fact]
    public async Task ExtensionRegistrationsAreSkippedForManualReview()
    {
        // The last assert reads this path back, so the source has to exist on disk here.
        var path = Path.Combine(Directory.CreateTempSubdirectory("codeguard-").FullName, "App.cs");
        var source = InMemory.Code("""
            services.AddControllers<Clock, int, string>();
            services.AddHttpClient<GitHubClient>();
            """, "public sealed class Clock { } public sealed class GitHubClient { }");
        await File.WriteAllTextAsync(path, source);
        var analysis = await InMemory.AnalyzeAsync(source, path);
        // Recommendations are built from the analysis graph, statelessness and infection results.
        var recommendations = new PromotionEngine().CalculatePromotions(analysis.Graph, analysis.Statelessness, analysis.Infections);

        var result = await new CodeRewriter().RewriteAsync(analysis.Solution, recommendations);

        // Clock counts as an Extension registration even though it is registered through a call
        // with three type arguments.
        Assert.Equal(RegistrationKind.Extension, analysis.Graph.Node("Clock").RegistrationKind);
        Assert.Equal(0, result.ModifiedRegistrations);
        Assert.Equal(2, result.Skips.Count);
        Assert.All(result.Skips, skip => Assert.Equal("Cannot rewrite Extension registration - requires manual review", skip.Reason));
        Assert.Equal(source, await File.ReadAllTextAsync(path));
    }
}
