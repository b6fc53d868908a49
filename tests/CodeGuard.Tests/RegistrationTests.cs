/*
 * Checks that RegistrationScanner turns source snippets of service registration calls into
 * ServiceRegistration records with the expected kind, lifetime, service type and implementation
 * type. Each test wraps a snippet of calls together with the shared type declarations into an
 * in-memory solution. It scans that solution and compares one-line descriptions of the results, in
 * order.
 */
using CodeGuard.Core.Registration;

namespace CodeGuard.Tests;

public sealed class RegistrationTests
{
    /// <summary>
    /// Declarations added to every snippet so that the names used in the calls resolve to real
    /// types.
    /// </summary>
    private const string Types = """
        public interface IClock { }
        public sealed class Clock : IClock { }
        public sealed class Cache { }
        """;

    private static async Task<IReadOnlyList<ServiceRegistration>> ScanAsync(string registrations) =>
        await new RegistrationScanner().ScanAsync(InMemory.Solution(InMemory.Code(registrations, Types)));

    /// <summary>
    /// Gives one line per registration as kind, lifetime, service name and implementation name,
    /// writing "-" for a missing type; a factory registration with no implementation type gives
    /// "Factory Scoped IClock -".
    /// </summary>
    private static string Describe(ServiceRegistration r) =>
        $"{r.Kind} {r.CurrentLifetime} {r.ServiceType?.Name ?? "-"} {r.ImplementationType?.Name ?? "-"}";

    [Fact]
    public async Task EachCallFormIsRecognisedWithItsKindAndLifetime()
    {
        var registrations = await ScanAsync("""
            services.AddScoped<IClock, Clock>();
            services.AddSingleton<Cache>();
            services.AddTransient(typeof(IClock), typeof(Clock));
            services.TryAddScoped<IClock>(sp => new Clock());
            services.AddSingleton(new Cache());
            """);

        // The expected order follows the source order of the calls, and a single-type-argument
        // call reports that type as both service and implementation.
        Assert.Equal(
            [
                "Generic Scoped IClock Clock",
                "GenericSelf Singleton Cache Cache",
                "TypeOf Transient IClock Clock",
                "Factory Scoped IClock -",
                "Instance Singleton - Cache"
            ],
            registrations.Select(Describe));
    }

    [Fact]
    public async Task RecognisedExtensionMethodsHaveDefaultLifetimes()
    {
        // Only three of the six calls are expected to produce records, each with a default
        // lifetime; the rest, including the string-named AddHttpClient and AddLogging, are
        // expected to yield nothing.
        var registrations = await ScanAsync("""
            services.AddDbContext<Cache>(options => options.ToString());
            services.AddHttpClient<IClock, Clock>();
            services.AddHttpClient("github");
            services.AddMvc<Clock>();
            services.AddLogging(x => x.ToString());
            services.AddSomethingElse<Clock>();
            """);

        Assert.Equal(
            [
                "Extension Scoped Cache Cache",
                "Extension Transient IClock Clock",
                "Extension Transient Clock Clock"
            ],
            registrations.Select(Describe));
    }
}
