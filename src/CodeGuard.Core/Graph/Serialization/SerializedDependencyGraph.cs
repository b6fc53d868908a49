/*
 * Turns a DependencyGraph into plain objects that hold type names as strings, and writes them as
 * indented JSON. ToSerializable visits every node once. It copies the node's lifetime and
 * entry-point data and reduces each dependency edge to the target's name, the constructor
 * parameter's name and a registration flag. It then adds the entry-point names and each cycle as
 * an ordered list of names. Deserialize only rebuilds these plain objects, not a DependencyGraph.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.CodeAnalysis;

namespace CodeGuard.Core.Graph.Serialization;

/// <summary>
/// Serializable representation of a service node for JSON output.
/// </summary>
public sealed class SerializableServiceNode
{
    [JsonPropertyName("implementationType")]
    public required string ImplementationType { get; set; }

    [JsonPropertyName("serviceType")]
    public string? ServiceType { get; set; }

    [JsonPropertyName("lifetime")]
    public required string Lifetime { get; set; }

    /// <summary>
    /// Copied straight from the node; EntryPointKind stays null for nodes that were never marked,
    /// and is written as null.
    /// </summary>
    [JsonPropertyName("isEntryPoint")]
    public bool IsEntryPoint { get; set; }

    [JsonPropertyName("entryPointKind")]
    public string? EntryPointKind { get; set; }

    [JsonPropertyName("dependencies")]
    public List<SerializableDependencyEdge> Dependencies { get; set; } = [];
}

/// <summary>
/// Serializable representation of a dependency edge.
/// </summary>
public sealed class SerializableDependencyEdge
{
    /// <summary>
    /// Holds the target node's FullyQualifiedName, the same form as ImplementationType, so an edge
    /// can be matched back to its node entry.
    /// </summary>
    [JsonPropertyName("target")]
    public required string Target { get; set; }

    [JsonPropertyName("parameterName")]
    public required string ParameterName { get; set; }

    [JsonPropertyName("isRegistered")]
    public bool IsRegistered { get; set; }
}

/// <summary>
/// Serializes a dependency graph to JSON format.
/// </summary>
public static class DependencyGraphSerializer
{
    /// <summary>
    /// The camel-case policy only applies to properties without a JsonPropertyName. Every property
    /// in these classes has one, so the attribute names decide the keys.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Serializes the dependency graph to a JSON string.
    /// </summary>
    public static string Serialize(DependencyGraph graph)
    {
        ArgumentNullException.ThrowIfNull(graph);
        
        var serializable = ToSerializable(graph);
        return JsonSerializer.Serialize(serializable, JsonOptions);
    }

    /// <summary>
    /// Converts the dependency graph to a serializable format.
    /// </summary>
    public static SerializableDependencyGraph ToSerializable(DependencyGraph graph)
    {
        ArgumentNullException.ThrowIfNull(graph);

        var result = new SerializableDependencyGraph();

        foreach (var node in graph.Nodes.Values)
        {
            // ServiceType goes through FullyQualifiedFormat, so it keeps the "global::" prefix. It
            // is null when the node has no service type.
            var serializableNode = new SerializableServiceNode
            {
                ImplementationType = node.FullyQualifiedName,
                ServiceType = node.ServiceType?.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat),
                Lifetime = node.CurrentLifetime.ToString(),
                IsEntryPoint = node.IsEntryPoint,
                EntryPointKind = node.EntryPointKind?.ToString()
            };

            foreach (var edge in node.Dependencies)
            {
                serializableNode.Dependencies.Add(new SerializableDependencyEdge
                {
                    Target = edge.Target.FullyQualifiedName,
                    ParameterName = edge.Parameter.Name,
                    IsRegistered = edge.IsRegisteredService
                });
            }

            result.Nodes.Add(serializableNode);
        }

        // Add entry points
        foreach (var entryPoint in graph.EntryPoints)
        {
            // Repeats names already present as node ImplementationType values, so readers can list
            // entry points without scanning every node.
            result.EntryPoints.Add(entryPoint.FullyQualifiedName);
        }

        // Add circular dependencies
        foreach (var cycle in graph.CircularDependencies)
        {
            var serializableCycle = new SerializableCircularDependency();
            // Names keep the order of the graph's Cycle list, so the path around the cycle can
            // still be read.
            foreach (var node in cycle.Cycle)
            {
                serializableCycle.Cycle.Add(node.FullyQualifiedName);
            }
            result.CircularDependencies.Add(serializableCycle);
        }

        return result;
    }

    /// <summary>
    /// Deserializes a dependency graph from JSON string.
    /// </summary>
    public static SerializableDependencyGraph? Deserialize(string json)
    {
        // Returns null for blank input rather than letting JsonSerializer throw. Malformed JSON
        // still throws, and the literal "null" also yields null.
        if (string.IsNullOrWhiteSpace(json))
            return null;

        return JsonSerializer.Deserialize<SerializableDependencyGraph>(json, JsonOptions);
    }
}

/// <summary>
/// Root serializable dependency graph structure.
/// </summary>
public sealed class SerializableDependencyGraph
{
    [JsonPropertyName("nodes")]
    public List<SerializableServiceNode> Nodes { get; set; } = [];

    [JsonPropertyName("entryPoints")]
    public List<string> EntryPoints { get; set; } = [];

    [JsonPropertyName("circularDependencies")]
    public List<SerializableCircularDependency> CircularDependencies { get; set; } = [];
}

/// <summary>
/// Serializable representation of a circular dependency.
/// </summary>
public sealed class SerializableCircularDependency
{
    [JsonPropertyName("cycle")]
    public List<string> Cycle { get; set; } = [];
}
