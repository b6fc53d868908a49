namespace CodeGuard.Cli;

/// <summary>
/// Result of parsing CLI arguments.
/// </summary>
public sealed record ParseResult
{
    /// <summary>
    /// Successfully parsed options, or null if there was a parse error.
    /// </summary>
    public CodeGuardOptions? Options { get; private init; }

    /// <summary>
    /// Error message if parsing failed.
    /// </summary>
    public string? ErrorMessage { get; private init; }

    /// <summary>
    /// Help text to display.
    /// </summary>
    public string? HelpText { get; private init; }

    /// <summary>
    /// Whether parsing was successful.
    /// </summary>
    public bool IsSuccess => Options is not null && ErrorMessage is null && HelpText is null;

    /// <summary>
    /// Whether help was requested.
    /// </summary>
    public bool IsHelp => HelpText is not null;

    /// <summary>
    /// Whether there was a parse error.
    /// </summary>
    public bool IsError => ErrorMessage is not null;

    /// <summary>
    /// The private constructor restricts creation to the three factories, so exactly one of
    /// Options, ErrorMessage and HelpText is ever set.
    /// </summary>
    private ParseResult() { }

    /// <summary>
    /// Create a successful parse result.
    /// </summary>
    public static ParseResult Success(CodeGuardOptions options) =>
        new() { Options = options };

    /// <summary>
    /// Create an error result.
    /// </summary>
    public static ParseResult Error(string message) =>
        new() { ErrorMessage = message };

    /// <summary>
    /// Create a help result.
    /// </summary>
    public static ParseResult Help(string helpText) =>
        new() { HelpText = helpText };
}
