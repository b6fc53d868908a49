using CodeGuard.Core.Graph;

namespace CodeGuard.Core.Analyzers;

/// <summary>
/// Represents a captive dependency violation in the dependency injection graph.
/// A captive dependency occurs when a service captures (holds a reference to) another
/// service with a shorter lifetime, causing unexpected behavior or state sharing.
/// </summary>
public sealed record CaptiveDependencyViolation(
    ServiceNode CaptorService,
    ServiceNode CaptiveService,
    ViolationSeverity Severity,
    IReadOnlyList<ServiceNode> DependencyChain)
{
    /// <summary>
    /// Gets a human-readable description of the violation.
    /// </summary>
    public string GetDescription()
    {
        // These read CurrentLifetime, not the effective lifetime used for detection, so an
        // infected Transient captor is shown as Transient even when the finding came from treating
        // it as Scoped.
        var captorLifetime = CaptorService.CurrentLifetime;
        var captiveLifetime = CaptiveService.CurrentLifetime;
        var severityText = Severity == ViolationSeverity.Error ? "ERROR" : "WARNING";

        // The chain is shown only for three or more nodes; a two-node chain would just repeat the
        // captor and captive names.
        var chainInfo = DependencyChain.Count > 2
            ? $" (chain: {string.Join(" → ", DependencyChain.Select(n => n.GetDisplayName()))})"
            : "";

        return $"[{severityText}] {captorLifetime} '{CaptorService.GetDisplayName()}' " +
               $"depends on {captiveLifetime} '{CaptiveService.GetDisplayName()}'{chainInfo}";
    }
}
