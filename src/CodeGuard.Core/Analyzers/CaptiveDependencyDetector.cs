using CodeGuard.Core.Graph;

namespace CodeGuard.Core.Analyzers;

/// <summary>
/// Detects captive dependency violations in the dependency graph.
/// </summary>
public sealed class CaptiveDependencyDetector : ICaptiveDependencyDetector
{
    /// <summary>
    /// Detect all captive dependency violations in the graph.
    /// </summary>
    /// <param name="graph">The dependency graph to analyze.</param>
    /// <returns>All detected violations.</returns>
    public IReadOnlyList<CaptiveDependencyViolation> Detect(IDependencyGraph graph)
    {
        // The infection-unaware overload; every node keeps its declared CurrentLifetime, so an
        // infected Transient is never promoted here.
        ArgumentNullException.ThrowIfNull(graph);
        return DetectViolations(graph, null);
    }

    /// <summary>
    /// Detect all captive dependency violations in the graph with infection awareness.
    /// </summary>
    /// <param name="graph">The dependency graph to analyze.</param>
    /// <param name="infections">The scope infection result (used to improve severity detection).</param>
    /// <returns>All detected violations.</returns>
    public IReadOnlyList<CaptiveDependencyViolation> Detect(IDependencyGraph graph, ScopeInfectionResult infections)
    {
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentNullException.ThrowIfNull(infections);
        return DetectViolations(graph, infections);
    }

    /// <summary>
    /// Every node is checked independently, so a captor with several short-lived dependencies
    /// yields one violation per dependency; an empty graph yields an empty list.
    /// </summary>
    private List<CaptiveDependencyViolation> DetectViolations(IDependencyGraph graph, ScopeInfectionResult? infections)
    {
        var violations = new List<CaptiveDependencyViolation>();

        foreach (var node in graph.Nodes.Values)
        {
            DetectViolationsForNode(node, violations, infections);
        }

        return violations;
    }

    private static void DetectViolationsForNode(ServiceNode node, List<CaptiveDependencyViolation> violations, ScopeInfectionResult? infections)
    {
        // Infection can raise a Transient captor to Scoped, which turns its Transient dependencies
        // into warnings instead of skipping them.
        var captorLifetime = GetEffectiveLifetime(node, infections);

        // Transient nodes cannot capture dependencies
        if (captorLifetime == ServiceLifetime.Transient)
        {
            return;
        }

        foreach (var dependency in node.Dependencies)
        {
            // Only check registered service dependencies (skip unresolved and external dependencies)
            if (!dependency.IsRegisteredService)
            {
                continue;
            }

            // IsRegisteredService is taken to guarantee Target is set; the null-forgiving operator
            // relies on that.
            var captive = dependency.Target!;
            var captiveLifetime = GetEffectiveLifetime(captive, infections);
            var violation = CheckForViolation(node, captorLifetime, captive, captiveLifetime);

            if (violation is not null)
            {
                violations.Add(violation);
            }
        }
    }

    private static CaptiveDependencyViolation? CheckForViolation(
        ServiceNode captor,
        ServiceLifetime captorLifetime,
        ServiceNode captive,
        ServiceLifetime captiveLifetime)
    {
        // Only three pairs are findings: Singleton holding Transient or Scoped is an error, Scoped
        // holding Transient is a warning. Equal lifetimes and longer-lived dependencies fall to
        // the default arm.
        var (isViolation, severity) = (captorLifetime, captiveLifetime) switch
        {
            // Singleton → Transient or Singleton → Scoped = ERROR (always)
            (ServiceLifetime.Singleton, ServiceLifetime.Transient) => (true, ViolationSeverity.Error),
            (ServiceLifetime.Singleton, ServiceLifetime.Scoped) => (true, ViolationSeverity.Error),

            // Scoped → Transient = WARNING
            (ServiceLifetime.Scoped, ServiceLifetime.Transient) => (true, ViolationSeverity.Warning),

            // All other combinations are safe or N/A
            _ => (false, ViolationSeverity.Warning)
        };

        if (!isViolation)
        {
            return null;
        }

        // The chain always holds exactly the captor and the captive, so GetDescription never
        // prints chain text for violations built here.
        var dependencyChain = new List<ServiceNode> { captor, captive };
        return new CaptiveDependencyViolation(captor, captive, severity, dependencyChain);
    }

    /// <summary>
    /// Only Transient is ever promoted, and only to Scoped; Singleton and Scoped nodes keep their
    /// lifetime even when infected.
    /// </summary>
    private static ServiceLifetime GetEffectiveLifetime(ServiceNode node, ScopeInfectionResult? infections)
    {
        if (infections is null)
        {
            return node.CurrentLifetime;
        }

        // If a Transient node is infected, treat it as Scoped for violation detection
        if (node.CurrentLifetime == ServiceLifetime.Transient && infections.IsInfected(node))
        {
            return ServiceLifetime.Scoped;
        }

        return node.CurrentLifetime;
    }
}
