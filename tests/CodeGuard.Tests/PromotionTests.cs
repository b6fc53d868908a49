using CodeGuard.Core;
using CodeGuard.Core.Promotion;

namespace CodeGuard.Tests;

public sealed class PromotionTests
{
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

        var recommendations = new PromotionEngine().CalculatePromotions(analysis.Graph, analysis.Statelessness, analysis.Infections);

        Assert.Equal(2, recommendations.Count);
        Assert.All(recommendations, r => Assert.Equal(ServiceLifetime.Singleton, r.RecommendedLifetime));
    }
}
