/*
 * Builds a DependencyGraph asynchronously from a solution and the service registrations that a
 * registration scan produced.
 */
using CodeGuard.Core.Registration;
using Microsoft.CodeAnalysis;

namespace CodeGuard.Core.Graph;

public interface IDependencyGraphBuilder
{
    Task<DependencyGraph> BuildAsync(
        Solution solution,
        IReadOnlyList<ServiceRegistration> registrations,
        CancellationToken ct = default);
}
