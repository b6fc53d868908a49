/*
 * Finds dependency-injection registration calls in one syntax tree and records each as a
 * RegistrationInfo holding service type, implementation type, lifetime, call location and kind.
 * The method name is read from syntax and must appear in one of the name tables before any
 * semantic lookup runs. The lifetime comes from those tables alone. The types and kind come from
 * the first extractor that matches, tried in a fixed order: generic type arguments, typeof
 * arguments, a lambda factory, a single instance argument, then a fallback on the first type
 * argument. Types are resolved through the semantic model given at construction.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CodeGuard.Core.Registration;

/// <summary>
/// Syntax walker that detects DI registration calls within a single C# syntax tree.
/// </summary>
public sealed class RegistrationSyntaxWalker : CSharpSyntaxWalker
{
    private readonly SemanticModel _semanticModel;
    /// <summary>
    /// Filled in visit order, so in a chain the outer call is recorded before the calls nested in
    /// its receiver.
    /// </summary>
    private readonly List<RegistrationInfo> _registrations;

    /// <summary>
    /// Methods whose lifetime is part of their name; the other checks test membership here to
    /// separate plain service registrations from framework extension methods.
    /// </summary>
    private static readonly Dictionary<string, ServiceLifetime> ExplicitLifetimeMethods = new()
    {
        ["AddTransient"] = ServiceLifetime.Transient,
        ["AddScoped"] = ServiceLifetime.Scoped,
        ["AddSingleton"] = ServiceLifetime.Singleton,
        ["TryAddTransient"] = ServiceLifetime.Transient,
        ["TryAddScoped"] = ServiceLifetime.Scoped,
        ["TryAddSingleton"] = ServiceLifetime.Singleton,
    };

    private static readonly HashSet<string> ScopedByDefaultMethods =
    [
        "AddDbContext",
        "AddDbContextPool",
        "AddDbContextFactory",
        "AddIdentity",
        "AddIdentityCore",
        "AddDefaultIdentity"
    ];

    private static readonly HashSet<string> SingletonByDefaultMethods =
    [
        "AddMemoryCache",
        "AddDistributedMemoryCache",
        "AddStackExchangeRedisCache",
        "AddLogging",
        "AddOptions",
        "Configure",
        "AddSingleton",
        "AddHostedService",
        "AddMediatR",
        "AddAutoMapper",
        "AddSignalR",
        "AddGrpc"
    ];

    /// <summary>
    /// Typed HTTP clients, AddHttpClient&lt;TClient&gt;, are registered as transient.
    /// </summary>
    private static readonly HashSet<string> TransientByDefaultMethods =
    [
        "AddHttpClient",
        "AddHttpContextAccessor",
        "AddControllers",
        "AddControllersWithViews",
        "AddRazorPages",
        "AddMvc",
        "AddMvcCore"
    ];

    /// <summary>
    /// Gate for TryExtractRegistration: an invocation whose name is absent here is skipped without
    /// touching the semantic model, and as a set it holds each name once whichever tables list it.
    /// </summary>
    private static readonly HashSet<string> AllRecognizedMethods =
    [
        ..ExplicitLifetimeMethods.Keys,
        ..ScopedByDefaultMethods,
        ..SingletonByDefaultMethods,
        ..TransientByDefaultMethods
    ];

    /// <summary>
    /// Node depth visits nodes but not tokens or trivia, which is all that invocation matching
    /// needs.
    /// </summary>
    public RegistrationSyntaxWalker(SemanticModel semanticModel)
        : base(SyntaxWalkerDepth.Node)
    {
        _semanticModel = semanticModel;
        _registrations = [];
    }

    public IReadOnlyList<RegistrationInfo> Registrations => _registrations;

    /// <summary>
    /// Recording before calling the base method gives pre-order: for
    /// services.AddScoped&lt;A&gt;().AddSingleton&lt;B&gt;() the AddSingleton call is recorded
    /// first, then the walk descends into its receiver and records AddScoped. Descending also
    /// reaches registrations inside lambdas and other arguments.
    /// </summary>
    public override void VisitInvocationExpression(InvocationExpressionSyntax node)
    {
        if (TryExtractRegistration(node, out RegistrationInfo info))
        {
            _registrations.Add(info);
        }

        base.VisitInvocationExpression(node);
    }

    private bool TryExtractRegistration(
        InvocationExpressionSyntax invocation,
        out RegistrationInfo registration)
    {
        registration = default;

        // The match is on the name text alone, compared case-sensitively, and no symbol check
        // follows, so a same-named method on an unrelated type also passes.
        string? methodName = GetMethodName(invocation);
        if (methodName is null || !AllRecognizedMethods.Contains(methodName))
        {
            return false;
        }

        // The lifetime depends only on the name and is computed before the extractors run, so
        // every path below records the same value.
        ServiceLifetime lifetime = GetLifetimeForMethod(methodName);

        // The generic path runs first, so AddScoped<IFoo>(sp => ...) is classified here as Factory
        // with IFoo as service, and the later paths see only calls this one declined.
        if (TryExtractGenericRegistration(invocation, methodName, out INamedTypeSymbol? serviceType,
            out INamedTypeSymbol? implType, out RegistrationKind kind))
        {
            // Only the explicit lifetime methods can be renamed; a type registration through any
            // other, such as AddHttpClient<TClient>(), is an Extension one for manual review.
            if (kind != RegistrationKind.Factory && !ExplicitLifetimeMethods.ContainsKey(methodName))
            {
                kind = RegistrationKind.Extension;
            }

            registration = new RegistrationInfo(
                serviceType, implType, lifetime,
                invocation.GetLocation(), kind);
            return true;
        }

        // For example, AddTransient(typeof(IFoo), typeof(Foo)) records IFoo and Foo as TypeOf with
        // Transient.
        if (TryExtractTypeOfRegistration(invocation, methodName, out serviceType, out implType))
        {
            registration = new RegistrationInfo(
                serviceType, implType, lifetime,
                invocation.GetLocation(), RegistrationKind.TypeOf);
            return true;
        }

        // Catches calls such as AddSingleton(typeof(IFoo), sp => new Foo()), which the typeof path
        // rejects because the second argument is a lambda; the implementation type stays null
        // because the lambda's result type is never inspected.
        if (TryExtractFactoryRegistration(invocation, out serviceType))
        {
            registration = new RegistrationInfo(
                serviceType, null, lifetime,
                invocation.GetLocation(), RegistrationKind.Factory);
            return true;
        }

        // The service type stays null because the call names only an object, whose static type
        // becomes the implementation.
        if (TryExtractInstanceRegistration(invocation, methodName, out implType))
        {
            registration = new RegistrationInfo(
                null, implType, lifetime,
                invocation.GetLocation(), RegistrationKind.Instance);
            return true;
        }

        if (TryExtractExtensionMethodRegistration(invocation, methodName,
            lifetime, out registration))
        {
            return true;
        }

        // Shapes matching no path, such as AddControllers() or AddSingleton(sp => new Foo()),
        // leave registration at default and add nothing.
        return false;
    }

    /// <summary>
    /// Tables are checked explicit first, then scoped, singleton and transient, so a name in
    /// several tables takes the first match; AddDbContextPool gives Scoped and Configure gives
    /// Singleton.
    /// </summary>
    private static ServiceLifetime GetLifetimeForMethod(string methodName)
    {
        if (ExplicitLifetimeMethods.TryGetValue(methodName, out ServiceLifetime explicitLifetime))
        {
            return explicitLifetime;
        }

        if (ScopedByDefaultMethods.Contains(methodName))
        {
            return ServiceLifetime.Scoped;
        }

        if (SingletonByDefaultMethods.Contains(methodName))
        {
            return ServiceLifetime.Singleton;
        }

        if (TransientByDefaultMethods.Contains(methodName))
        {
            return ServiceLifetime.Transient;
        }

        return ServiceLifetime.Transient;
    }

    /// <summary>
    /// Since the generic path has already declined, this can only succeed for a member-access call
    /// with two type arguments whose second yields no named type, or with three or more. The first
    /// type argument is then recorded as both service and implementation.
    /// </summary>
    private bool TryExtractExtensionMethodRegistration(
        InvocationExpressionSyntax invocation,
        string methodName,
        ServiceLifetime lifetime,
        out RegistrationInfo registration)
    {
        registration = default;

        // Explicit lifetime methods with type arguments the generic path could not use are
        // dropped, not reported as Extension.
        if (ExplicitLifetimeMethods.ContainsKey(methodName))
        {
            return false;
        }

        TypeArgumentListSyntax? typeArgs = null;

        if (invocation.Expression is MemberAccessExpressionSyntax memberAccess)
        {
            if (memberAccess.Name is GenericNameSyntax generic)
            {
                typeArgs = generic.TypeArgumentList;
            }
        }

        if (typeArgs is null || typeArgs.Arguments.Count == 0)
        {
            return false;
        }

        INamedTypeSymbol? serviceType = GetTypeSymbol(typeArgs.Arguments[0]);
        if (serviceType is null)
        {
            return false;
        }

        registration = new RegistrationInfo(
            serviceType, serviceType, lifetime,
            invocation.GetLocation(), RegistrationKind.Extension);
        return true;
    }

    /// <summary>
    /// services.AddScoped&lt;IFoo&gt;() gives AddScoped through the member access, and
    /// AddScoped&lt;IFoo&gt;() or AddScoped() through the bare forms. The extractors take type
    /// arguments only from the member-access form, so an unqualified generic call is recognised by
    /// name while every type-argument path skips it.
    /// </summary>
    private static string? GetMethodName(InvocationExpressionSyntax invocation)
    {
        return invocation.Expression switch
        {
            MemberAccessExpressionSyntax memberAccess => memberAccess.Name.Identifier.Text,
            GenericNameSyntax generic => generic.Identifier.Text,
            IdentifierNameSyntax identifier => identifier.Identifier.Text,
            _ => null
        };
    }

    /// <summary>
    /// kind is meaningful only when true is returned, and the caller may still replace any kind
    /// other than Factory with Extension.
    /// </summary>
    private bool TryExtractGenericRegistration(
        InvocationExpressionSyntax invocation,
        string methodName,
        out INamedTypeSymbol? serviceType,
        out INamedTypeSymbol? implType,
        out RegistrationKind kind)
    {
        serviceType = null;
        implType = null;
        kind = RegistrationKind.Generic;

        TypeArgumentListSyntax? typeArgs = null;

        if (invocation.Expression is MemberAccessExpressionSyntax memberAccess)
        {
            if (memberAccess.Name is GenericNameSyntax generic)
            {
                typeArgs = generic.TypeArgumentList;
            }
        }

        if (typeArgs is null || typeArgs.Arguments.Count == 0)
        {
            return false;
        }

        // A lambda argument takes priority over the type-argument count. AddScoped<IFoo>(sp =>
        // ...) is a Factory registration, not GenericSelf. The lambda of AddDbContext<T>(options =>
        // ...) and its variants only configures options, so those stay type registrations.
        if (HasFactoryArgument(invocation) && !methodName.StartsWith("AddDbContext", StringComparison.Ordinal))
        {
            // Only the first type argument is kept: in AddScoped<IFoo, Foo>(sp => ...) the lambda
            // wins, Foo is dropped and implType stays null.
            serviceType = GetTypeSymbol(typeArgs.Arguments[0]);
            kind = RegistrationKind.Factory;
            return serviceType is not null;
        }

        // AddSingleton<Foo>() records Foo as service and implementation. AddDbContext<AppDb>(o =>
        // ...) also lands here, and the caller relabels it Extension while keeping Scoped.
        if (typeArgs.Arguments.Count == 1)
        {
            serviceType = GetTypeSymbol(typeArgs.Arguments[0]);
            implType = serviceType;
            kind = RegistrationKind.GenericSelf;
            return serviceType is not null;
        }

        // Both must yield named types; on false, a later path may still record the call, e.g. the
        // extension fallback for a name outside ExplicitLifetimeMethods.
        if (typeArgs.Arguments.Count == 2)
        {
            serviceType = GetTypeSymbol(typeArgs.Arguments[0]);
            implType = GetTypeSymbol(typeArgs.Arguments[1]);
            kind = RegistrationKind.Generic;
            return serviceType is not null && implType is not null;
        }

        // Three or more type arguments end here.
        return false;
    }

    private bool TryExtractTypeOfRegistration(
        InvocationExpressionSyntax invocation,
        string methodName,
        out INamedTypeSymbol? serviceType,
        out INamedTypeSymbol? implType)
    {
        serviceType = null;
        implType = null;

        SeparatedSyntaxList<ArgumentSyntax> arguments = invocation.ArgumentList.Arguments;
        // A lone typeof is a self-registration, as in AddScoped(typeof(Foo)), for the explicit
        // lifetime methods only.
        if (arguments.Count == 1 && arguments[0].Expression is TypeOfExpressionSyntax selfTypeOf &&
            ExplicitLifetimeMethods.ContainsKey(methodName))
        {
            serviceType = implType = GetTypeSymbol(selfTypeOf.Type);
            return serviceType is not null;
        }

        // Past the self case, only the first two arguments are checked, so AddScoped(typeof(IFoo),
        // typeof(Foo), extra) still matches.
        if (arguments.Count < 2)
        {
            return false;
        }

        // Unlike the lone typeof case, this pair form is accepted for any recognised name, not
        // just the explicit lifetime methods.
        if (arguments[0].Expression is TypeOfExpressionSyntax serviceTypeOf &&
            arguments[1].Expression is TypeOfExpressionSyntax implTypeOf)
        {
            serviceType = GetTypeSymbol(serviceTypeOf.Type);
            implType = GetTypeSymbol(implTypeOf.Type);
            return serviceType is not null && implType is not null;
        }

        return false;
    }

    private bool TryExtractFactoryRegistration(
        InvocationExpressionSyntax invocation,
        out INamedTypeSymbol? serviceType)
    {
        serviceType = null;

        // A lambda or anonymous method in any argument position counts, not only the first.
        if (!HasFactoryArgument(invocation))
        {
            return false;
        }

        // When type arguments are present the result depends on them alone, and a typeof argument
        // is not tried.
        if (invocation.Expression is MemberAccessExpressionSyntax memberAccess)
        {
            if (memberAccess.Name is GenericNameSyntax generic &&
                generic.TypeArgumentList.Arguments.Count > 0)
            {
                serviceType = GetTypeSymbol(generic.TypeArgumentList.Arguments[0]);
                return serviceType is not null;
            }
        }

        SeparatedSyntaxList<ArgumentSyntax> arguments = invocation.ArgumentList.Arguments;
        // The typeof must be the first argument, as in AddSingleton(typeof(IFoo), sp => ...).
        if (arguments.Count > 0 && arguments[0].Expression is TypeOfExpressionSyntax typeOf)
        {
            serviceType = GetTypeSymbol(typeOf.Type);
            return serviceType is not null;
        }

        return false;
    }

    private bool TryExtractInstanceRegistration(
        InvocationExpressionSyntax invocation,
        string methodName,
        out INamedTypeSymbol? implType)
    {
        implType = null;

        SeparatedSyntaxList<ArgumentSyntax> arguments = invocation.ArgumentList.Arguments;
        // Exactly one argument that is neither typeof nor a lambda counts as an instance, in an
        // explicit lifetime method only: the argument of AddHttpClient("name") is no service. The
        // recorded type is the argument's static type, so AddSingleton(new Foo()) records Foo.
        if (arguments.Count != 1 || !ExplicitLifetimeMethods.ContainsKey(methodName))
        {
            return false;
        }

        ExpressionSyntax expression = arguments[0].Expression;

        // An untyped lambda such as AddSingleton(sp => new Foo()) is excluded here, and no earlier
        // path claimed it either.
        if (expression is TypeOfExpressionSyntax or LambdaExpressionSyntax)
        {
            return false;
        }

        // Arrays, pointers and other non-named types fail the cast and give false; an argument
        // typed as an interface records that interface.
        TypeInfo typeInfo = _semanticModel.GetTypeInfo(expression);
        implType = typeInfo.Type as INamedTypeSymbol;
        return implType is not null;
    }

    /// <summary>
    /// Only each argument's own expression is tested, so a lambda nested deeper inside an argument
    /// does not count.
    /// </summary>
    private static bool HasFactoryArgument(InvocationExpressionSyntax invocation)
    {
        return invocation.ArgumentList.Arguments.Any(arg =>
            arg.Expression is LambdaExpressionSyntax or AnonymousMethodExpressionSyntax);
    }

    /// <summary>
    /// Gives null for non-named types or when the model reports no type, and callers treat null as
    /// no match; in Roslyn an unresolved name can still come back as an error type, which is a
    /// named type.
    /// </summary>
    private INamedTypeSymbol? GetTypeSymbol(TypeSyntax typeSyntax)
    {
        TypeInfo typeInfo = _semanticModel.GetTypeInfo(typeSyntax);
        return typeInfo.Type as INamedTypeSymbol;
    }
}
