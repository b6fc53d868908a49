/*
 * Checks how CommandLineParser turns argument arrays into options, error messages or a help
 * request. The cases cover the short alias, format names in any case and the precedence of help.
 */
using CodeGuard.Cli;
using CodeGuard.Core.Report;

namespace CodeGuard.Tests;

public sealed class CommandLineParserTests
{
    [Fact]
    public void OptionsAreParsed()
    {
        // The format value is matched without regard to case, and -o is the short form of
        // --output.
        var options = CommandLineParser.Parse(["App.sln", "--format", "SARIF", "-o", "out.sarif", "--verbose", "--rewrite"]).Options!;

        Assert.Equal(
            new CodeGuardOptions { Path = "App.sln", Format = ReportFormat.Sarif, OutputPath = "out.sarif", Verbose = true, Rewrite = true },
            options);
    }

    /// <summary>
    /// An option given as the last argument lacks its value, and a second positional path is
    /// rejected.
    /// </summary>
    [Theory]
    [InlineData("Missing value for --format option", "App.sln", "--format")]
    [InlineData("Missing value for --output option", "App.sln", "-o")]
    [InlineData("Unknown option: --fast", "App.sln", "--fast")]
    [InlineData("Unexpected argument: Other.sln", "App.sln", "Other.sln")]
    public void MalformedArgumentsAreErrors(string message, params string[] args)
    {
        Assert.Equal(message, CommandLineParser.Parse(args).ErrorMessage);
    }

    /// <summary>
    /// --help wins even when a path is given, and a run with options but no path is treated as a
    /// help request.
    /// </summary>
    [Theory]
    [InlineData("App.sln", "--help")]
    [InlineData("--verbose")]
    public void HelpWinsOverAPathAndStandsInForAMissingOne(params string[] args)
    {
        Assert.True(CommandLineParser.Parse(args).IsHelp);
    }
}
