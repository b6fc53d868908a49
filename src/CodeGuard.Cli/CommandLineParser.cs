/*
 * Turns the argument array into a ParseResult in one left-to-right pass. Flags set booleans,
 * --format and --output consume the following argument as their value, the first non-option
 * argument becomes the path, and anything else ends parsing at once with an error. Help is
 * returned for an empty array, for --help or -h anywhere, or when no path was given; an error met
 * anywhere in the pass wins over --help.
 */
using CodeGuard.Core.Report;

namespace CodeGuard.Cli;

/// <summary>
/// Parses CLI arguments into CodeGuardOptions.
/// </summary>
public static class CommandLineParser
{
    /// <summary>
    /// Format names match case-insensitively, so "JSON" and "Json" both select ReportFormat.Json.
    /// </summary>
    private static readonly Dictionary<string, ReportFormat> FormatMap =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["console"] = ReportFormat.Console,
            ["json"] = ReportFormat.Json,
            ["sarif"] = ReportFormat.Sarif,
            ["html"] = ReportFormat.Html
        };

    /// <summary>
    /// Shared by help results from Parse and by RunAsync, which prints it after an argument error
    /// through GetHelpText.
    /// </summary>
    private const string HelpText = """
        CodeGuard - DI Lifecycle Auditor

        Usage: dotnet codeguard <path> [options]

        Arguments:
          <path>              Path to solution (.sln, .slnx) or project (.csproj) file

        Options:
          --format <format>   Output format: console (default), json, sarif, html
          --output <file>     Write report to file instead of stdout
          --verbose           Enable verbose output
          --rewrite           Automatically rewrite registration code with recommendations
          --help, -h          Show this help message

        Examples:
          dotnet codeguard MyApp.sln
          dotnet codeguard MyApp.sln --format json
          dotnet codeguard MyApp.sln --format json --output report.json
          dotnet codeguard MyApp.sln --format html --output report.html
          dotnet codeguard MyApp.sln --format sarif --output results.sarif
          dotnet codeguard src/MyApp/MyApp.csproj --verbose
          dotnet codeguard MyApp.sln --rewrite

        Exit Codes:
          0  Success - no issues found
          1  Warnings found
          2  Errors found or invalid arguments
        """;

    /// <summary>
    /// Parse command-line arguments into a ParseResult.
    /// </summary>
    public static ParseResult Parse(string[] args)
    {
        if (args.Length == 0)
            return ParseResult.Help(HelpText);

        var path = string.Empty;
        var format = ReportFormat.Console;
        string? outputPath = null;
        var verbose = false;
        var rewrite = false;
        var showHelp = false;

        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];

            // Option names match exactly and case-sensitively: "--Verbose" falls to the default
            // branch and is rejected as an unknown option.
            switch (arg)
            {
                case "--help" or "-h":
                    // Help does not stop the loop, so "--help --bogus" still returns the
                    // unknown-option error.
                    showHelp = true;
                    break;

                case "--verbose":
                    verbose = true;
                    break;

                case "--rewrite":
                    rewrite = true;
                    break;

                case "--format":
                    {
                        // On success i now points at the value and the loop's own increment skips
                        // it; the value is not checked for a leading dash, so "--format --verbose"
                        // reports an invalid format '--verbose'.
                        if (TryConsumeNextArg(args, ref i, "--format") is { } error)
                            return error;
                        if (!FormatMap.TryGetValue(args[i], out format))
                            return ParseResult.Error($"Invalid format '{args[i]}'. Valid formats: console, json, sarif, html");
                        break;
                    }

                case "-o" or "--output":
                    {
                        if (TryConsumeNextArg(args, ref i, "--output") is { } error)
                            return error;
                        // Any following argument is taken as the path, so "--output --verbose"
                        // writes the report to a file named "--verbose".
                        outputPath = args[i];
                        break;
                    }

                default:
                    // Because of this check, a path beginning with '-' cannot be given.
                    if (arg.StartsWith('-'))
                        return ParseResult.Error($"Unknown option: {arg}");

                    // An empty-string argument leaves path empty, so it is absorbed without error
                    // and a later argument can still become the path.
                    if (string.IsNullOrEmpty(path))
                        path = arg;
                    else
                        return ParseResult.Error($"Unexpected argument: {arg}");

                    break;
            }
        }

        if (showHelp || string.IsNullOrEmpty(path))
            return ParseResult.Help(HelpText);

        // ShowHelp is always false here, since a true value already returned a help result.
        return ParseResult.Success(new CodeGuardOptions
        {
            Path = path,
            Format = format,
            OutputPath = outputPath,
            Verbose = verbose,
            Rewrite = rewrite,
            ShowHelp = showHelp
        });
    }

    /// <summary>
    /// Get the help text.
    /// </summary>
    public static string GetHelpText() => HelpText;

    /// <summary>
    /// Advances past a value-bearing option, returning an error result if the value is missing.
    /// </summary>
    private static ParseResult? TryConsumeNextArg(string[] args, ref int i, string optionName)
    {
        // The message uses the name the caller passed, so a missing value after "-o" is reported
        // as missing for --output.
        if (i + 1 >= args.Length)
            return ParseResult.Error($"Missing value for {optionName} option");
        i++;
        return null;
    }
}
