/*
 * Immutable models for a SARIF log. A driver describes the tool and its rules, each rule carries
 * short and full descriptions and a default level, and each result refers to a rule by id with its
 * own level, message and optional source locations. Every property except Locations must be set at
 * initialization.
 */
namespace CodeGuard.Core.Report;

/// <summary>Models for SARIF output format.</summary>
public sealed class SarifDriver
{
    public required string Name { get; init; }
    public required string Version { get; init; }
    public required string InformationUri { get; init; }
    public required IReadOnlyList<SarifRule> Rules { get; init; }
}

public sealed class SarifRule
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required SarifMessage ShortDescription { get; init; }
    public required SarifMessage FullDescription { get; init; }
    public required SarifConfiguration DefaultConfiguration { get; init; }
}

public sealed class SarifMessage
{
    public required string Text { get; init; }
}

public sealed class SarifConfiguration
{
    /// <summary>
    /// Holds a SARIF level string, whose standard values are none, note, warning and error.
    /// </summary>
    public required string Level { get; init; }
}

public sealed class SarifResult
{
    /// <summary>
    /// Expected to match the Id of a SarifRule in the driver's Rules.
    /// </summary>
    public required string RuleId { get; init; }
    public required string Level { get; init; }
    public required SarifMessage Message { get; init; }
    /// <summary>
    /// May be null for a result tied to no source position.
    /// </summary>
    public IReadOnlyList<SarifLocation>? Locations { get; init; }
}

public sealed class SarifLocation
{
    public required SarifPhysicalLocation PhysicalLocation { get; init; }
}

public sealed class SarifPhysicalLocation
{
    public required SarifArtifactLocation ArtifactLocation { get; init; }
    public required SarifRegion Region { get; init; }
}

public sealed class SarifArtifactLocation
{
    public required string Uri { get; init; }
}

public sealed class SarifRegion
{
    /// <summary>
    /// SARIF counts lines and columns from one, and EndColumn is the column just past the region's
    /// last character.
    /// </summary>
    public required int StartLine { get; init; }
    public required int StartColumn { get; init; }
    public required int EndLine { get; init; }
    public required int EndColumn { get; init; }
}
