using Microsoft.CodeAnalysis;

namespace CodeGuard.Core.Analyzers;

/// <summary>
/// Represents a stateful member found in a singleton service.
/// </summary>
/// <param name="Member">The member symbol.</param>
/// <param name="Reason">Why this member is considered stateful.</param>
public sealed record StatefulMember(ISymbol Member, StatefulReason Reason)
{
    /// <summary>
    /// The name of the member.
    /// </summary>
    public string Name => Member.Name;

    /// <summary>
    /// Gets a human-readable description of why this is stateful.
    /// </summary>
    public string GetDescription() => Reason switch
    {
        StatefulReason.MutableField => $"Field '{Name}' is not readonly",
        StatefulReason.PropertyWithSetter => $"Property '{Name}' has a setter",
        StatefulReason.MutableCollectionField => $"Field '{Name}' is a mutable collection",
        StatefulReason.UnknownExternalType => $"Field '{Name}' has an external type that cannot be analyzed",
        _ => $"Member '{Name}' is stateful"
    };
}
