using CodeGuard.Core.Graph;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CodeGuard.Core.EntryPoint;

/// <summary>
/// Result containing detected entry points and minimal API endpoints.
/// </summary>
public record EntryPointDetectionResult(
    IReadOnlyList<DetectedEntryPoint> DetectedEntryPoints,
    IReadOnlyList<MinimalApiEndpoint> MinimalApiEndpoints);

/// <summary>
/// Detects entry point types (controllers, background services) in the solution.
/// </summary>
public sealed class EntryPointDetector : IEntryPointDetector
{
    private static readonly HashSet<string> ControllerBaseTypes =
    [
        "Microsoft.AspNetCore.Mvc.ControllerBase",
        "Microsoft.AspNetCore.Mvc.Controller"
    ];

    private static readonly HashSet<string> BackgroundServiceBaseTypes =
    [
        "Microsoft.Extensions.Hosting.BackgroundService"
    ];

    private static readonly HashSet<string> HostedServiceInterfaces =
    [
        "Microsoft.Extensions.Hosting.IHostedService"
    ];

    // Minimal API endpoint method names
    private static readonly HashSet<string> MinimalApiMethods =
    [
        "MapGet", "MapPost", "MapPut", "MapDelete", "MapPatch", "MapMethods", "Map"
    ];

    /// <summary>
    /// Marks entry points on the passed graph as a side effect in addition to returning them.
    /// </summary>
    public async Task<EntryPointDetectionResult> DetectAsync(
        Solution solution,
        DependencyGraph graph,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(solution);
        ArgumentNullException.ThrowIfNull(graph);

        var detectedEntryPoints = new List<DetectedEntryPoint>();
        var minimalApiEndpoints = new List<MinimalApiEndpoint>();

        foreach (var project in solution.Projects)
        {
            ct.ThrowIfCancellationRequested();

            foreach (var document in project.Documents)
            {
                ct.ThrowIfCancellationRequested();

                // A document without a semantic model or syntax tree is skipped rather than
                // failing the run.
                var semanticModel = await document.GetSemanticModelAsync(ct);
                var syntaxRoot = await document.GetSyntaxRootAsync(ct);

                if (semanticModel == null || syntaxRoot == null)
                    continue;

                // Find controller classes and background services in the file
                foreach (var classDeclaration in syntaxRoot.DescendantNodes().OfType<ClassDeclarationSyntax>())
                {
                    // Nested classes are visited too, and a partial class declared in several
                    // files is reported once per declaration.
                    var typeSymbol = semanticModel.GetDeclaredSymbol(classDeclaration);
                    if (typeSymbol == null)
                        continue;

                    // Controller wins over background service when a type matches both.
                    var entryPointKind = DetermineEntryPointKind(typeSymbol);
                    if (entryPointKind != null)
                    {
                        var detected = new DetectedEntryPoint(
                            typeSymbol,
                            entryPointKind.Value,
                            classDeclaration.GetLocation());

                        detectedEntryPoints.Add(detected);

                        // Mark in the graph
                        MarkEntryPointInGraph(graph, typeSymbol, entryPointKind.Value);
                    }
                }

                // Find Minimal API endpoint registrations
                foreach (var invocation in syntaxRoot.DescendantNodes().OfType<InvocationExpressionSyntax>())
                {
                    var endpoint = TryDetectMinimalApiEndpoint(invocation, semanticModel);
                    if (endpoint != null)
                    {
                        minimalApiEndpoints.Add(endpoint);
                    }
                }
            }
        }

        return new EntryPointDetectionResult(detectedEntryPoints, minimalApiEndpoints);
    }

    /// <summary>
    /// Determines if a type should be marked as an entry point and what kind.
    /// </summary>
    private static EntryPointKind? DetermineEntryPointKind(INamedTypeSymbol typeSymbol)
    {
        // Check if it's a controller (inherits from ControllerBase or Controller)
        if (InheritsFromAny(typeSymbol, ControllerBaseTypes))
        {
            return EntryPointKind.Controller;
        }

        // Check if it's a background service (inherits from BackgroundService)
        if (InheritsFromAny(typeSymbol, BackgroundServiceBaseTypes))
        {
            return EntryPointKind.BackgroundService;
        }

        // Check if it implements IHostedService
        if (ImplementsAny(typeSymbol, HostedServiceInterfaces))
        {
            return EntryPointKind.BackgroundService;
        }

        return null;
    }

    /// <summary>
    /// Checks if a type inherits from one of the specified base type names.
    /// </summary>
    private static bool InheritsFromAny(INamedTypeSymbol typeSymbol, HashSet<string> baseTypeNames)
    {
        // Starts at the base type, so ControllerBase itself is never reported as an entry point.
        var current = typeSymbol.BaseType;
        while (current != null)
        {
            var fullName = GetFullTypeName(current);
            if (baseTypeNames.Contains(fullName))
                return true;

            current = current.BaseType;
        }

        return false;
    }

    /// <summary>
    /// Checks if a type implements one of the specified interface names.
    /// </summary>
    private static bool ImplementsAny(INamedTypeSymbol typeSymbol, HashSet<string> interfaceNames)
    {
        // AllInterfaces includes inherited ones, so a class deriving from BackgroundService would
        // also match; it is caught earlier by the base-type check.
        foreach (var iface in typeSymbol.AllInterfaces)
        {
            var fullName = GetFullTypeName(iface);
            if (interfaceNames.Contains(fullName))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Gets the full type name (namespace.typename).
    /// </summary>
    private static string GetFullTypeName(INamedTypeSymbol type)
    {
        // Generic types display with angle brackets, so the name sets only match non-generic
        // types.
        var typeName = type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
        
        // Remove global:: prefix if present
        if (typeName.StartsWith("global::"))
            typeName = typeName["global::".Length..];

        return typeName;
    }

    /// <summary>
    /// Marks a type as an entry point in the dependency graph.
    /// </summary>
    private static void MarkEntryPointInGraph(DependencyGraph graph, INamedTypeSymbol typeSymbol, EntryPointKind kind)
    {
        // Try to find the node by type symbol
        if (graph.TryGetNode(typeSymbol, out var node) && node != null)
        {
            // The first check matches by implementation type; the loop below only runs for types
            // with no node of their own.
            graph.MarkAsEntryPoint(node, kind);
            return;
        }

        // Try to find by service type
        foreach (var (_, candidate) in graph.Nodes)
        {
            // Only the first node whose service type equals the detected type is marked; any other
            // implementations of it are left unmarked.
            if (candidate.ServiceType != null &&
                SymbolEqualityComparer.Default.Equals(candidate.ServiceType, typeSymbol))
            {
                graph.MarkAsEntryPoint(candidate, kind);
                return;
            }
        }
    }

    /// <summary>
    /// Attempts to detect a Minimal API endpoint registration.
    /// </summary>
    private static MinimalApiEndpoint? TryDetectMinimalApiEndpoint(
        InvocationExpressionSyntax invocation,
        SemanticModel semanticModel)
    {
        string? methodName = null;

        // Check for member access (e.g., app.MapGet)
        if (invocation.Expression is MemberAccessExpressionSyntax memberAccess)
        {
            methodName = memberAccess.Name.Identifier.Text;
        }
        // Check for direct identifier (less common, but possible)
        else if (invocation.Expression is IdentifierNameSyntax identifier)
        {
            methodName = identifier.Identifier.Text;
        }

        // A cheap name check filters invocations before the costlier semantic lookup.
        if (methodName == null || !MinimalApiMethods.Contains(methodName))
            return null;

        // Get the symbol info
        var symbolInfo = semanticModel.GetSymbolInfo(invocation);
        // Falls back to candidate symbols so overload-resolution failures, common with lambda
        // handlers, still resolve.
        var methodSymbol = symbolInfo.Symbol as IMethodSymbol
                           ?? symbolInfo.CandidateSymbols.OfType<IMethodSymbol>().FirstOrDefault();

        if (methodSymbol == null)
            return null;

        // Check if this is an endpoint registration method
        var containingType = methodSymbol.ContainingType;
        if (containingType == null)
            return null;

        var containingTypeName = GetFullTypeName(containingType);

        // Check if this is from ASP.NET Core routing (EndpointRouteBuilder, IEndpointRouteBuilder, etc.);
        // the middleware-branching Map of Microsoft.AspNetCore.Builder is not an endpoint
        if (!containingTypeName.Contains("EndpointRouteBuilder") &&
            !containingTypeName.Contains("Microsoft.AspNetCore.Routing"))
            return null;

        // Try to extract the route pattern from the first argument
        string? routePattern = null;
        if (invocation.ArgumentList.Arguments.Count > 0)
        {
            var firstArg = invocation.ArgumentList.Arguments[0].Expression;
            // Only a literal string gives a route; constants, interpolated strings or variables
            // leave it null.
            if (firstArg is LiteralExpressionSyntax literal && literal.IsKind(SyntaxKind.StringLiteralExpression))
            {
                // ValueText gives the unescaped content without quotes, so @"/a" and "/a" both
                // give /a.
                routePattern = literal.Token.ValueText;
            }
        }

        return new MinimalApiEndpoint(methodName, routePattern, invocation.GetLocation());
    }
}
