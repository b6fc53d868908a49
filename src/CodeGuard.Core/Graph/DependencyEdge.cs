using Microsoft.CodeAnalysis;

namespace CodeGuard.Core.Graph;

/// <summary>
/// Represents a dependency edge from one service to another.
/// </summary>
/// <param name="Target">The target service node.</param>
/// <param name="Parameter">The parameter symbol that creates this dependency.</param>
/// <param name="IsRegisteredService">True if the target is a registered service; false for unregistered dependencies.</param>
public record DependencyEdge(
    ServiceNode Target,
    IParameterSymbol Parameter,
    bool IsRegisteredService);
