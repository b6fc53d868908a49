/*
 * Checks that EntryPointDetector marks controllers and hosted services in the dependency graph and
 * collects minimal API endpoint mappings. The source declares the base types, the hosted-service
 * interface and the mapping extension methods itself, in the framework's namespaces. This is
 * needed because the in-memory compilation references only System assemblies.
 */
using CodeGuard.Core;
using CodeGuard.Core.EntryPoint;

namespace CodeGuard.Tests;

public sealed class EntryPointTests
{
    [Fact]
    public async Task ControllersHostedServicesAndMinimalApiEndpointsAreFound()
    {
        // Heartbeat implements IHostedService directly and is registered with AddSingleton rather
        // than AddHostedService, yet it is still expected to count as a background service.
        var solution = InMemory.Solution(InMemory.Code("""
            services.AddTransient<OrdersController>();
            services.AddHostedService<Worker>();
            services.AddSingleton<Heartbeat>();
            services.AddSingleton<Plain>();
            var app = new object();
            app.MapGet("/health", () => "ok");
            Microsoft.AspNetCore.Builder.MapExtensions.Map(app, "/admin", branch => { });
            """, """
            public sealed class OrdersController : Microsoft.AspNetCore.Mvc.ControllerBase { }
            public sealed class Worker : Microsoft.Extensions.Hosting.BackgroundService { }
            public sealed class Heartbeat : Microsoft.Extensions.Hosting.IHostedService { }
            public sealed class Plain { }
            namespace Microsoft.AspNetCore.Mvc { public abstract class ControllerBase { } }
            namespace Microsoft.Extensions.Hosting
            {
                public interface IHostedService { }
                public abstract class BackgroundService : IHostedService { }
            }
            public static class EndpointRouteBuilderExtensions
            {
                public static void MapGet(this object endpoints, string pattern, System.Delegate handler) { }
            }
            namespace Microsoft.AspNetCore.Builder
            {
                public static class MapExtensions { public static void Map(this object app, string pathMatch, System.Action<object> configuration) { } }
            }
            """));
        var graph = await InMemory.GraphAsync(solution);

        // Detection writes the entry-point kind onto the graph's nodes and returns the minimal API
        // endpoints separately.
        var result = await new EntryPointDetector().DetectAsync(solution, graph);

        Assert.Equal(EntryPointKind.Controller, graph.Node("OrdersController").EntryPointKind);
        Assert.Equal(EntryPointKind.BackgroundService, graph.Node("Worker").EntryPointKind);
        Assert.Equal(EntryPointKind.BackgroundService, graph.Node("Heartbeat").EntryPointKind);
        Assert.False(graph.Node("Plain").IsEntryPoint);
        // Plain is the only registered node that is not an entry point, so three of the four
        // count.
        Assert.Equal(3, graph.EntryPoints.Count);
        // Of the two mappings only the MapGet call is reported, with its route; the Map call does
        // not appear among the endpoints.
        var endpoint = Assert.Single(result.MinimalApiEndpoints);
        Assert.Equal(("MapGet", "/health"), (endpoint.MethodName, endpoint.Route));
    }
}
