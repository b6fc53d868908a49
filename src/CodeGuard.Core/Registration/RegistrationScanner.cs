/*
 * Collects dependency-injection registrations from a whole Roslyn solution by running a
 * RegistrationSyntaxWalker over the syntax root of each document in each project. Results from all
 * documents are joined into one flat list in project and document order. Cancellation is checked
 * before each project and each document, and a document lacking a syntax tree or semantic model
 * adds nothing.
 */
using Microsoft.CodeAnalysis;

namespace CodeGuard.Core.Registration;

/// <summary>Scans a Roslyn solution for DI registrations.</summary>
public sealed class RegistrationScanner : IRegistrationScanner
{
    public async Task<IReadOnlyList<ServiceRegistration>> ScanAsync(
        Solution solution,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(solution);

        var registrations = new List<ServiceRegistration>();

        foreach (Project project in solution.Projects)
        {
            ct.ThrowIfCancellationRequested();

            registrations.AddRange(await ScanProjectAsync(project, ct));
        }

        return registrations;
    }

    private static async Task<IReadOnlyList<ServiceRegistration>> ScanProjectAsync(
        Project project,
        CancellationToken ct)
    {
        var registrations = new List<ServiceRegistration>();

        foreach (Document document in project.Documents)
        {
            ct.ThrowIfCancellationRequested();

            registrations.AddRange(await ScanDocumentAsync(document, ct));
        }

        return registrations;
    }

    private static async Task<IReadOnlyList<ServiceRegistration>> ScanDocumentAsync(
        Document document,
        CancellationToken ct)
    {
        // Both a tree and a semantic model are needed because the walker resolves type arguments
        // and argument types through the model, so a document missing either yields an empty list
        // instead of an exception.
        SyntaxTree? syntaxTree = await document.GetSyntaxTreeAsync(ct);
        if (syntaxTree is null)
        {
            return [];
        }

        SemanticModel? semanticModel = await document.GetSemanticModelAsync(ct);
        if (semanticModel is null)
        {
            return [];
        }

        SyntaxNode root = await syntaxTree.GetRootAsync(ct);
        // A fresh walker per document keeps the semantic model paired with the tree it was built
        // for, since the model cannot answer for nodes of another tree.
        var walker = new RegistrationSyntaxWalker(semanticModel);
        walker.Visit(root);

        return walker.Registrations
            .Select(CreateServiceRegistration)
            .ToList();
    }

    /// <summary>
    /// Passes the five fields across in the same order, with no lookup or filtering.
    /// </summary>
    private static ServiceRegistration CreateServiceRegistration(RegistrationInfo info) =>
        new(
            info.ServiceType,
            info.ImplementationType,
            info.Lifetime,
            info.Location,
            info.Kind);
}
