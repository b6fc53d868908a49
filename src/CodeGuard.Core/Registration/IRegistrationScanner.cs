/*
 * Scans a Roslyn solution asynchronously and returns the service registrations it finds.
 */
using Microsoft.CodeAnalysis;

namespace CodeGuard.Core.Registration;

public interface IRegistrationScanner
{
    Task<IReadOnlyList<ServiceRegistration>> ScanAsync(Solution solution, CancellationToken ct = default);
}
