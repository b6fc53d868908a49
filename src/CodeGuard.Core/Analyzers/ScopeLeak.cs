using CodeGuard.Core.Graph;

namespace CodeGuard.Core.Analyzers;

/// <summary>
/// Represents a scope leak when a singleton is infected by a scope.
/// </summary>
/// <param name="SingletonService">The infected singleton service.</param>
/// <param name="InfectionInfo">Information about how the service was infected.</param>
public sealed record ScopeLeak(ServiceNode SingletonService, InfectionInfo InfectionInfo);
