/*
 * Checks PromotionEngine's lifetime recommendations, computed from the dependency graph, the
 * statelessness results and the scope infections. One case raises a stateless parent together with
 * its stateless child. Another covers the choice between Singleton, Scoped and Transient for
 * stateless, infected and stateful services. The rest cover the cap at Scoped when a dependency
 * cannot be analyzed, and the rule that a child's constraint never lowers a parent below its
 * current lifetime.
 */
using CodeGuard.Core;
using CodeGuard.Core.Promotion;

namespace CodeGuard.Tests;

public sealed class PromotionTests
{
    /// <summary>
    /// SystemClock has no members and PriceFormatter has only a readonly IClock field, so they
    /// classify as Stateless and StatelessWithDeps.
    /// </summary>
    private const string ClockTypes = """
        public interface IClock { }
        public sealed class SystemClock : IClock { }
        public interface IPriceFormatter { }
        public sealed class PriceFormatter : IPriceFormatter
        {
            private readonly IClock _clock;
            public PriceFormatter(IClock clock) => _clock = clock;
        }
        """;

    [Fact]
    public async Task ParentIsConstrainedByTheChildsRecommendedLifetime()
    {
        var analysis = await InMemory.AnalyzeAsync(InMemory.Code("""
            services.AddTransient<IClock, SystemClock>();
            services.AddTransient<IPriceFormatter, PriceFormatter>();
            """, ClockTypes));

        // PriceFormatter may become Singleton only because its IClock dependency is recommended
        // Singleton too; both registrations get a recommendation.
        var recommendations = new PromotionEngine().CalculatePromotions(analysis.Graph, analysis.Statelessness, analysis.Infections);

        Assert.Equal(2, recommendations.Count);
        Assert.All(recommendations, r => Assert.Equal(ServiceLifetime.Singleton, r.RecommendedLifetime));
    }

    [Fact]
    public async Task MatrixPromotesStatelessServicesAndCapsInfectedOnesAtScoped()
    {
        // Session is a Scoped infection source for SessionReader, and Counter's plain int field
        // makes it stateful.
        var analysis = await InMemory.AnalyzeAsync(InMemory.Code("""
            services.AddTransient<Formatter>();
            services.AddScoped<Session>();
            services.AddTransient<SessionReader>();
            services.AddTransient<Counter>();
            """, """
            public sealed class Formatter { }
            public sealed class Session { }
            public sealed class SessionReader { private readonly Session _session; public SessionReader(Session session) => _session = session; }
            public sealed class Counter { private int _count; }
            """));

        var recommendations = new PromotionEngine().CalculatePromotions(analysis.Graph, analysis.Statelessness, analysis.Infections)
            .ToDictionary(r => r.Service.ImplementationType.Name);

        // Formatter is stateless and uninfected, so it moves from Transient to Singleton.
        Assert.Equal((ServiceLifetime.Singleton, PromotionReason.StatelessNoInfection), (recommendations["Formatter"].RecommendedLifetime, recommendations["Formatter"].Reason));
        // SessionReader is stateless but infected through Session, so Scoped is the highest
        // lifetime it may take.
        Assert.Equal((ServiceLifetime.Scoped, PromotionReason.StatelessWithInfection), (recommendations["SessionReader"].RecommendedLifetime, recommendations["SessionReader"].Reason));
        // Counter is stateful, so it keeps Transient and still appears in the results, with
        // NoChangeNeeded.
        Assert.Equal((ServiceLifetime.Transient, PromotionReason.NoChangeNeeded), (recommendations["Counter"].RecommendedLifetime, recommendations["Counter"].Reason));
    }

    [Fact]
    public async Task ServiceHoldingAnUnanalyzableDependencyIsCappedAtScoped()
    {
        // StringBuilder is declared in a referenced assembly rather than the compiled source, so
        // its statelessness cannot be analyzed.
        var analysis = await InMemory.AnalyzeAsync(InMemory.Code("""
            services.AddSingleton<System.Text.StringBuilder>();
            services.AddTransient<Writer>();
            """, """
            public sealed class Writer { private readonly System.Text.StringBuilder _text; public Writer(System.Text.StringBuilder text) => _text = text; }
            """));

        var writer = new PromotionEngine().CalculatePromotions(analysis.Graph, analysis.Statelessness, analysis.Infections)
            .Single(r => r.Service.ImplementationType.Name == "Writer");

        // Writer is stateless itself, but the unanalyzable dependency limits it to Scoped with the
        // thread-safety reason.
        Assert.Equal((ServiceLifetime.Scoped, PromotionReason.ThreadSafetyUncertain), (writer.RecommendedLifetime, writer.Reason));
    }

    [Fact]
    public async Task ChildConstraintNeverDemotes()
    {
        // Buffer's setter makes it stateful and keeps it Transient, which would constrain the
        // Scoped Reporter that depends on it down to Transient.
        var analysis = await InMemory.AnalyzeAsync(InMemory.Code("""
            services.AddScoped<Reporter>();
            services.AddTransient<Buffer>();
            """, """
            public sealed class Buffer { public int Size { get; set; } }
            public sealed class Reporter { private readonly Buffer _buffer; public Reporter(Buffer buffer) => _buffer = buffer; }
            """));

        var reporter = new PromotionEngine().CalculatePromotions(analysis.Graph, analysis.Statelessness, analysis.Infections)
            .Single(r => r.Service.ImplementationType.Name == "Reporter");

        // The recommendation stays at Reporter's current Scoped lifetime, and the reasoning steps
        // record that the lower lifetime was refused.
        Assert.Equal(ServiceLifetime.Scoped, reporter.RecommendedLifetime);
        Assert.Contains("Cannot demote from Scoped to Transient", reporter.ReasoningSteps);
    }
}
