/*
 * Checks three analysis passes on in-memory sources. The first classifies statelessness from a
 * type's fields and properties. The second spreads scope infection from DbContext,
 * HttpContextAccessor or Scoped services up through their dependents. The third detects captive
 * dependencies, with and without those infections. Each test compiles its registrations and types
 * through InMemory, then looks up results by the graph node with a given implementation name, so
 * each implementation name in a source must be unique.
 */
using CodeGuard.Core;
using CodeGuard.Core.Analyzers;

namespace CodeGuard.Tests;

public sealed class AnalyzerTests
{
    [Fact]
    public async Task StatelessnessIsClassifiedFromFieldsAndProperties()
    {
        // Empty has only a constant and a computed property. WithDeps has only readonly injected
        // fields. Counter has a plain field, a readonly list, a settable property and an init-only
        // property. Registry has a get-only dictionary property.
        var analysis = await InMemory.AnalyzeAsync(InMemory.Code("""
            services.AddSingleton<Empty>();
            services.AddSingleton<WithDeps>();
            services.AddSingleton<Counter>();
            services.AddSingleton<Registry>();
            """, """
            public sealed class Empty { private const int Limit = 3; public int Twice => Limit * 2; }
            public sealed class WithDeps { private readonly Empty _empty; private readonly System.Func<int> _next; public WithDeps(Empty empty, System.Func<int> next) { _empty = empty; _next = next; } }
            public sealed class Counter
            {
                private int _count;
                private readonly System.Collections.Generic.List<int> _seen = new();
                public string Name { get; set; } = "";
                public string Id { get; init; } = "";
            }
            public sealed class Registry { public System.Collections.Generic.Dictionary<string, int> Entries { get; } = new(); }
            """));
        var model = (await analysis.Solution.Projects.Single().Documents.Single().GetSemanticModelAsync())!;
        var stringType = model.Compilation.GetSpecialType(Microsoft.CodeAnalysis.SpecialType.System_String);

        // System.String comes from a referenced assembly rather than the compiled source, and it
        // is expected to classify as Unknown.
        var unknown = await new StatelessnessAnalyzer().AnalyzeAsync(stringType, model);

        Assert.Equal(StatelessnessClassification.Stateless, analysis.Statelessness[analysis.Graph.Node("Empty")].Classification);
        Assert.Equal(StatelessnessClassification.StatelessWithDeps, analysis.Statelessness[analysis.Graph.Node("WithDeps")].Classification);
        var counter = analysis.Statelessness[analysis.Graph.Node("Counter")];
        Assert.Equal(StatelessnessClassification.Stateful, counter.Classification);
        // Exactly three members are reported, in the order they are declared. The init-only Id
        // does not count as state, while a readonly field holding a List still does.
        Assert.Equal(
            ["_count MutableField", "_seen MutableCollectionField", "Name PropertyWithSetter"],
            counter.StatefulMembers.Select(m => $"{m.Name} {m.Reason}"));
        // A property without a setter still makes the type Stateful when it exposes a mutable
        // Dictionary.
        Assert.Equal(StatelessnessClassification.Stateful, analysis.Statelessness[analysis.Graph.Node("Registry")].Classification);
        Assert.Equal(StatelessnessClassification.Unknown, unknown.Classification);
    }

    /// <summary>
    /// The Microsoft namespaces are declared here in source because InMemory references only System
    /// assemblies; the detector still sees types with the framework's qualified names.
    /// </summary>
    private const string InfectionTypes = """
        public sealed class ShopContext : Microsoft.EntityFrameworkCore.DbContext { }
        public sealed class Repository { public Repository(ShopContext context) { } }
        public sealed class Catalog { public Catalog(Repository repository) { } }
        public sealed class CurrentUser { public CurrentUser(Microsoft.AspNetCore.Http.IHttpContextAccessor accessor) { } }
        public sealed class Basket { }
        public sealed class BasketView { public BasketView(Basket basket) { } }
        public sealed class Standalone { }
        namespace Microsoft.EntityFrameworkCore { public class DbContext { } }
        namespace Microsoft.AspNetCore.Http
        {
            public interface IHttpContextAccessor { }
            public sealed class HttpContextAccessor : IHttpContextAccessor { }
        }
        """;

    /// <summary>
    /// There are three infection sources. ShopContext, added with AddDbContext, sits behind
    /// Transient Repository and Singleton Catalog. A Singleton HttpContextAccessor is used by
    /// Transient CurrentUser. Scoped Basket is used by Transient BasketView. Standalone depends on
    /// nothing.
    /// </summary>
    private const string InfectionRegistrations = """
        services.AddDbContext<ShopContext>();
        services.AddTransient<Repository>();
        services.AddSingleton<Catalog>();
        services.AddSingleton<Microsoft.AspNetCore.Http.IHttpContextAccessor, Microsoft.AspNetCore.Http.HttpContextAccessor>();
        services.AddTransient<CurrentUser>();
        services.AddScoped<Basket>();
        services.AddTransient<BasketView>();
        services.AddSingleton<Standalone>();
        """;

    [Fact]
    public async Task ScopeInfectionSpreadsToDependentsWithItsChain()
    {
        var analysis = await InMemory.AnalyzeAsync(InMemory.Code(InfectionRegistrations, InfectionTypes));
        // Renders an infection as its source kind, then the chain from the queried node down to
        // the source; an uninfected node renders as none.
        string Infection(string name) =>
            analysis.Infections.GetInfectionInfo(analysis.Graph.Node(name)) is { } info
                ? $"{info.Source}: {string.Join(" < ", info.InfectionChain.Select(n => n.ImplementationType.Name))}"
                : "none";

        // The infection passes through the Transient Repository, so a Singleton two steps from the
        // DbContext is still infected, and the chain lists all three nodes.
        Assert.Equal("DbContext: Catalog < Repository < ShopContext", Infection("Catalog"));
        // The chain names the implementation HttpContextAccessor, although CurrentUser's
        // constructor takes the IHttpContextAccessor interface.
        Assert.Equal("HttpContextAccessor: CurrentUser < HttpContextAccessor", Infection("CurrentUser"));
        Assert.Equal("ScopedDependency: BasketView < Basket", Infection("BasketView"));
        Assert.Equal("none", Infection("Standalone"));
    }

    [Fact]
    public async Task ScopeLeaksAreTheInfectedSingletons()
    {
        var analysis = await InMemory.AnalyzeAsync(InMemory.Code(InfectionRegistrations, InfectionTypes));

        var leaks = new ScopeInfectionDetector().GetScopeLeaks(analysis.Graph, analysis.Infections);

        // Only infected Singletons count as leaks: Catalog and the HttpContextAccessor
        // registration itself. Infected Transients such as CurrentUser and BasketView are not
        // leaks. The names are sorted before comparing.
        Assert.Equal(["Catalog", "HttpContextAccessor"], leaks.Select(l => l.SingletonService.ImplementationType.Name).Order());
    }

    /// <summary>
    /// Constructor parameters alone create the edges; none of these types has fields.
    /// </summary>
    private const string CaptiveSource = """
        public sealed class Scoped { }
        public sealed class Transient { }
        public sealed class Root { public Root(Scoped scoped, Transient transient) { } }
        public sealed class Unit { public Unit(Transient transient) { } }
        public sealed class Carrier { public Carrier(Scoped scoped, Transient transient) { } }
        public sealed class Peer { public Peer(Root root) { } }
        """;

    [Fact]
    public async Task LongerLivedServicesHoldingShorterLivedOnesAreViolations()
    {
        var analysis = await InMemory.AnalyzeAsync(InMemory.Code("""
            services.AddScoped<Scoped>();
            services.AddTransient<Transient>();
            services.AddSingleton<Root>();
            services.AddScoped<Unit>();
            services.AddTransient<Carrier>();
            services.AddSingleton<Peer>();
            """, CaptiveSource));
        var detector = new CaptiveDependencyDetector();
        static IEnumerable<string> Describe(IEnumerable<CaptiveDependencyViolation> violations) =>
            violations.Select(v => $"{v.Severity} {v.CaptorService.ImplementationType.Name} {v.CaptiveService.ImplementationType.Name}");

        // Without infection data, lifetimes are compared as registered. A Singleton holding a
        // Scoped or Transient service is an Error, and a Scoped holding a Transient is a Warning.
        // Carrier, registered Transient, captures nothing, and Peer holding the Singleton Root is
        // no violation.
        Assert.Equal(
            ["Error Root Scoped", "Error Root Transient", "Warning Unit Transient"],
            Describe(detector.Detect(analysis.Graph)));
        // With infections, Carrier counts as infected by its Scoped dependency, so its Transient
        // dependency is added as a Warning after the other three.
        Assert.Equal(
            ["Error Root Scoped", "Error Root Transient", "Warning Unit Transient", "Warning Carrier Transient"],
            Describe(detector.Detect(analysis.Graph, analysis.Infections)));
    }
}
