using Microsoft.CodeAnalysis;

namespace CodeGuard.Core.Analyzers;

/// <summary>
/// Analyzes a type to determine if it is stateless, stateless with dependencies, or stateful.
/// A stateless class has no mutable instance state - methods don't modify fields/properties.
/// </summary>
public sealed class StatelessnessAnalyzer : IStatelessnessAnalyzer
{
    /// <summary>
    /// Keys are namespace plus metadata name, so generic entries carry the backtick arity;
    /// ILogger&lt;T&gt; matches "Microsoft.Extensions.Logging.ILogger`1".
    /// </summary>
    private static readonly HashSet<string> KnownStatelessTypes = new()
    {
        "System.String",
        "Microsoft.Extensions.Logging.ILogger",
        "Microsoft.Extensions.Logging.ILogger`1",
        "Microsoft.Extensions.Options.IOptions`1",
        "Microsoft.Extensions.Options.IOptionsSnapshot`1",
        "Microsoft.Extensions.Options.IOptionsMonitor`1",
        "Microsoft.Extensions.Configuration.IConfiguration",
        "System.IServiceProvider"
    };

    /// <summary>
    /// Matching is by exact metadata name, so a field typed through an interface such as
    /// IList&lt;T&gt; is not recognised by this set.
    /// </summary>
    private static readonly HashSet<string> MutableCollectionTypes = new()
    {
        "System.Collections.Generic.List`1",
        "System.Collections.Generic.Dictionary`2",
        "System.Collections.Generic.HashSet`1",
        "System.Collections.Generic.Queue`1",
        "System.Collections.Generic.Stack`1",
        "System.Collections.ArrayList",
        "System.Collections.Hashtable"
    };

    /// <inheritdoc />
    public Task<StatelessnessResult> AnalyzeAsync(INamedTypeSymbol type, SemanticModel semanticModel, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(type);
        ArgumentNullException.ThrowIfNull(semanticModel);

        // Cancellation is observed once, before the synchronous analysis starts.
        ct.ThrowIfCancellationRequested();

        return Task.FromResult(AnalyzeType(type));
    }

    private StatelessnessResult AnalyzeType(INamedTypeSymbol type)
    {
        // If the type is external (not from source), we cannot reliably analyze it
        if (IsExternalType(type))
        {
            return new StatelessnessResult(
                type,
                StatelessnessClassification.Unknown,
                Array.Empty<StatefulMember>(),
                $"Type '{type.Name}' is external and cannot be analyzed for statelessness.");
        }

        var statefulMembers = new List<StatefulMember>();
        var hasReadonlyDependencies = false;

        // Analyze fields
        foreach (var field in type.GetMembers().OfType<IFieldSymbol>().Where(f => !f.IsStatic))
        {
            // Skip constants - they are compile-time constants, not instance state
            if (field.IsConst)
                continue;

            // Skip compiler-generated backing fields for auto-properties
            if (IsBackingField(field))
                continue;

            var fieldAnalysis = AnalyzeField(field);

            if (fieldAnalysis.IsStateful)
            {
                // AnalyzeField attaches a StatefulMember whenever IsStateful is true, so the
                // null-forgiving operator holds.
                statefulMembers.Add(fieldAnalysis.StatefulMember!);
            }
            else if (fieldAnalysis.IsInjectedDependency)
            {
                hasReadonlyDependencies = true;
            }
        }

        // Analyze properties
        foreach (var property in type.GetMembers().OfType<IPropertySymbol>().Where(p => !p.IsStatic && !p.IsIndexer))
        {
            var propertyAnalysis = AnalyzeProperty(property);

            if (propertyAnalysis.IsStateful)
            {
                statefulMembers.Add(propertyAnalysis.StatefulMember!);
            }
        }

        // Determine the classification
        var classification = DetermineClassification(statefulMembers, hasReadonlyDependencies);

        // Generate reasoning
        var reasoning = GenerateReasoning(type, classification, statefulMembers, hasReadonlyDependencies);

        return new StatelessnessResult(type, classification, statefulMembers, reasoning);
    }

    /// <summary>
    /// An empty Locations sequence also yields true, so a symbol with no locations is treated as
    /// external.
    /// </summary>
    private static bool IsExternalType(INamedTypeSymbol type)
    {
        // Check if the type has any locations from source
        return type.Locations.All(loc => !loc.IsInSource);
    }

    /// <summary>
    /// Backing fields are left to the property pass. Otherwise a { get; set; } auto-property would
    /// be reported twice, once as MutableField, and a { get; } one would count as a dependency.
    /// </summary>
    private static bool IsBackingField(IFieldSymbol field)
    {
        // Compiler-generated backing fields are named with a specific pattern
        // or have a corresponding property with the same name
        if (field.IsImplicitlyDeclared)
            return true;

        // Check for compiler-generated backing field naming convention
        if (field.Name.StartsWith("<", StringComparison.Ordinal))
            return true;

        // Check if this field is a backing field for a property
        if (field.AssociatedSymbol is IPropertySymbol)
            return true;

        return false;
    }

    /// <summary>
    /// The order of checks decides the verdict. A non-readonly field is stateful even when its type
    /// is ILogger, and a readonly List&lt;T&gt; is stateful before the known-stateless check is
    /// reached.
    /// </summary>
    private FieldAnalysisResult AnalyzeField(IFieldSymbol field)
    {
        // Check if field is readonly
        if (!field.IsReadOnly)
        {
            return new FieldAnalysisResult(true, false, new StatefulMember(field, StatefulReason.MutableField));
        }

        // Check if field is a mutable collection type
        if (IsMutableCollectionType(field.Type))
        {
            return new FieldAnalysisResult(true, false, new StatefulMember(field, StatefulReason.MutableCollectionField));
        }

        // Check if it's a known stateless type (like ILogger)
        if (IsKnownStatelessType(field.Type))
        {
            return new FieldAnalysisResult(false, true);
        }

        // Delegates are treated as injected dependencies
        if (field.Type.TypeKind == TypeKind.Delegate)
        {
            return new FieldAnalysisResult(false, true);
        }

        // Readonly value-type fields count neither as state nor as dependencies
        if (field.Type.IsValueType)
        {
            // A type whose only instance fields are readonly value types is classified Stateless,
            // because these set neither flag.
            return new FieldAnalysisResult(false, false);
        }

        // For reference types, we can't always determine statelessness
        // A readonly reference field could point to mutable state
        // We conservatively assume it's a stateless dependency for known types
        if (field.Type is INamedTypeSymbol namedType)
        {
            // If it's an external type, we assume it's a stateless dependency
            // (e.g., ILogger, IConfiguration)
            if (IsExternalType(namedType))
            {
                return new FieldAnalysisResult(false, true);
            }
        }

        // Default: assume it's a stateless dependency
        return new FieldAnalysisResult(false, true);
    }

    /// <summary>
    /// Any setter counts, whatever its accessibility, so private set is stateful too. Computed
    /// properties with a setter count as well, even without storage.
    /// </summary>
    private static PropertyAnalysisResult AnalyzeProperty(IPropertySymbol property)
    {
        // Auto-properties with public/internal setters are mutable state
        if (property.SetMethod is null)
        {
            // Get-only property - stateless, unless it holds a mutable collection
            return IsMutableCollectionType(property.Type)
                ? new PropertyAnalysisResult(true, new StatefulMember(property, StatefulReason.MutableCollectionField))
                : new PropertyAnalysisResult(false, null);
        }

        // Init-only setters are OK - they can only be set during initialization
        if (property.SetMethod.IsInitOnly)
        {
            // Init-only setters can only run during object initialisation, so they add no mutable
            // state.
            return new PropertyAnalysisResult(false, null);
        }

        // Regular setter - stateful
        return new PropertyAnalysisResult(true, new StatefulMember(property, StatefulReason.PropertyWithSetter));
    }

    private static bool IsMutableCollectionType(ITypeSymbol type)
    {
        if (type is not INamedTypeSymbol namedType)
            return false;

        // OriginalDefinition collapses constructed generics to their definition, so a field typed
        // List<string> is looked up as "System.Collections.Generic.List`1" rather than per type
        // argument.
        var metadataName = GetMetadataName(namedType.OriginalDefinition);
        return MutableCollectionTypes.Contains(metadataName);
    }

    private static bool IsKnownStatelessType(ITypeSymbol type)
    {
        if (type is not INamedTypeSymbol namedType)
            return false;

        var metadataName = GetMetadataName(namedType.OriginalDefinition);
        return KnownStatelessTypes.Contains(metadataName);
    }

    private static string GetMetadataName(INamedTypeSymbol type)
    {
        var ns = type.ContainingNamespace;
        // For a type in the global namespace the metadata name is used bare, e.g. "Foo`1" for
        // Foo<T>.
        var namespaceName = ns.IsGlobalNamespace
            ? string.Empty
            : ns.ToDisplayString();
        var name = type.MetadataName;
        return string.IsNullOrEmpty(namespaceName) ? name : $"{namespaceName}.{name}";
    }

    /// <summary>
    /// Any stateful member wins over dependencies; only a type with neither flag set is plain
    /// Stateless.
    /// </summary>
    private static StatelessnessClassification DetermineClassification(
        List<StatefulMember> statefulMembers,
        bool hasReadonlyDependencies)
    {
        // If there are any stateful members, the class is stateful
        if (statefulMembers.Count > 0)
        {
            return StatelessnessClassification.Stateful;
        }

        // If there's no instance state at all and no dependencies
        if (!hasReadonlyDependencies)
        {
            return StatelessnessClassification.Stateless;
        }

        // If no stateful members but has readonly dependencies
        return StatelessnessClassification.StatelessWithDeps;
    }

    private static string GenerateReasoning(
        INamedTypeSymbol type,
        StatelessnessClassification classification,
        List<StatefulMember> statefulMembers,
        bool hasReadonlyDependencies)
    {
        return classification switch
        {
            StatelessnessClassification.Stateless =>
                $"Type '{type.Name}' has no instance fields or properties.",
            StatelessnessClassification.StatelessWithDeps =>
                $"Type '{type.Name}' has only readonly injected dependencies.",
            StatelessnessClassification.Stateful =>
                $"Type '{type.Name}' has mutable state: {string.Join(", ", statefulMembers.Select(m => m.GetDescription()))}",
            StatelessnessClassification.Unknown =>
                $"Type '{type.Name}' is external and cannot be analyzed.",
            _ => $"Type '{type.Name}' classification: {classification}"
        };
    }

    /// <summary>
    /// StatefulMember is set only when IsStateful is true.
    /// </summary>
    private readonly record struct FieldAnalysisResult(
        bool IsStateful,
        bool IsInjectedDependency,
        StatefulMember? StatefulMember = null);

    private readonly record struct PropertyAnalysisResult(
        bool IsStateful,
        StatefulMember? StatefulMember);
}
