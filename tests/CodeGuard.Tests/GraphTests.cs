/*
 * Checks DependencyGraphBuilder on one shared source: which constructor supplies the edges and how
 * cycles are recorded. It also checks that DependencyGraphSerializer round-trips nodes, lifetimes,
 * edges, entry points and cycles. Source holds Handler's three constructors, the mutually
 * dependent Ping and Pong, and the HomeController entry point, so each test reads a different part
 * of the same graph.
 */
using CodeGuard.Core.EntryPoint;
using CodeGuard.Core.Graph.Serialization;

namespace CodeGuard.Tests;

public sealed class GraphTests
{
    /// <summary>
    /// Registers five services; IUnregistered has no registration, so parameters of that type can
    /// produce no edge.
    /// </summary>
    private const string Source = """
        public interface IServiceCollection { }
        public static class Startup
        {
            public static void Configure(IServiceCollection services)
            {
                services.AddScoped<IRepository, Repository>();
                services.AddTransient<Handler>();
                services.AddSingleton<Ping>();
                services.AddSingleton<Pong>();
                services.AddTransient<HomeController>();
            }
        }
        public interface IRepository { }
        public sealed class Repository : IRepository { }
        public interface IUnregistered { }
        public sealed class Handler
        {
            public Handler(IRepository repository) { }
            public Handler(IRepository repository, IUnregistered unregistered) { }
            private Handler(IRepository repository, IUnregistered unregistered, Handler inner) { }
        }
        public sealed class Ping { public Ping(Pong pong) { } }
        public sealed class Pong { public Pong(Ping ping) { } }
        public sealed class HomeController : Microsoft.AspNetCore.Mvc.ControllerBase { public HomeController(Handler handler) { } }
        namespace Microsoft.AspNetCore.Mvc { public abstract class ControllerBase { } }
        """;

    [Fact]
    public async Task EdgesComeFromTheLongestPublicConstructorToRegisteredServices()
    {
        var graph = await InMemory.GraphAsync(InMemory.Solution(Source));

        // The one edge comes from a repository parameter. IUnregistered yields no edge, and no
        // self edge from the private constructor taking Handler appears.
        var edge = Assert.Single(graph.Node("Handler").Dependencies);
        // The edge targets the Repository implementation node even though the parameter is typed
        // as the service IRepository.
        Assert.Same(graph.Node("Repository"), edge.Target);
        Assert.Equal("repository", edge.Parameter.Name);
    }

    [Fact]
    public async Task TwoServiceCycleAndSelfLoopAreRecorded()
    {
        var graph = await InMemory.GraphAsync(InMemory.Solution(Source));
        // A class whose constructor takes its own type forms a one-node cycle.
        var selfLoop = await InMemory.GraphAsync(InMemory.Solution(InMemory.Code(
            "services.AddSingleton<Chain>();", "public sealed class Chain { public Chain(Chain next) { } }")));

        var cycle = Assert.Single(graph.CircularDependencies).Cycle;
        // The names are sorted because the cycle may start at either node.
        Assert.Equal(["Ping", "Pong"], cycle.Select(n => n.ImplementationType.Name).Order());
        Assert.Equal(["Chain"], Assert.Single(selfLoop.CircularDependencies).Cycle.Select(n => n.ImplementationType.Name));
    }

    [Fact]
    public async Task SerializedGraphReadsBackWithItsNodesEdgesEntryPointsAndCycles()
    {
        var solution = InMemory.Solution(Source);
        var graph = await InMemory.GraphAsync(solution);
        // Entry points are detected before serializing, so HomeController's kind is written out.
        await new EntryPointDetector().DetectAsync(solution, graph);

        // Serialize and Deserialize are chained, so the assertions see only what survives the text
        // form. Type names come back as global-qualified strings, and lifetimes and kinds as
        // strings.
        var read = DependencyGraphSerializer.Deserialize(DependencyGraphSerializer.Serialize(graph))!;

        Assert.Equal(5, read.Nodes.Count);
        var handler = read.Nodes.Single(n => n.ImplementationType == "global::Handler");
        Assert.Equal("Transient", handler.Lifetime);
        Assert.Equal("global::Repository", Assert.Single(handler.Dependencies).Target);
        Assert.Equal("global::IRepository", read.Nodes.Single(n => n.ImplementationType == "global::Repository").ServiceType);
        // HomeController is the only entry point; the other four nodes are plain services.
        Assert.Equal(["global::HomeController"], read.EntryPoints);
        Assert.Equal("Controller", read.Nodes.Single(n => n.IsEntryPoint).EntryPointKind);
        Assert.Equal(["global::Ping", "global::Pong"], Assert.Single(read.CircularDependencies).Cycle.Order());
    }
}
