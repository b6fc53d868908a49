namespace CodeGuard.Tests;

public sealed class CliTests
{
    [Fact]
    public async Task AuditOfExampleReportsSingletonHoldingScopedAsError()
    {
        var (exit, output, _) = await Cli.RunAsync(Cli.WebShop);

        Assert.Equal(2, exit);
        Assert.Contains("[ERROR] Singleton 'IPriceCache → PriceCache' depends on Scoped 'IOrderRepository → OrderRepository'", output);
    }

    [Fact]
    public async Task NoArgumentsPrintsUsageAndExitsZero()
    {
        var (exit, output, _) = await Cli.RunAsync();

        Assert.Equal(0, exit);
        Assert.Contains("Usage: dotnet codeguard <path> [options]", output);
    }

    [Fact]
    public async Task BadArgumentWritesErrorAndExitsTwo()
    {
        var (exit, output, error) = await Cli.RunAsync(Cli.WebShop, "--format", "xml");

        Assert.Equal(2, exit);
        Assert.StartsWith("Error: Invalid format 'xml'", error);
        Assert.Empty(output);
    }

    [Fact]
    public async Task FailedLoadIsReportedAsError()
    {
        var (exit, output, error) = await Cli.RunAsync("missing.sln");

        Assert.Equal(2, exit);
        Assert.Equal("Error: Solution file not found: missing.sln", error.Trim());
        Assert.Contains("Projects loaded:    0", output);
    }
}
