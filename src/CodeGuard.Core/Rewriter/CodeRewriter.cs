/*
 * Applies recommended service lifetimes to registration calls by editing C# source files on disk.
 * RewriteAsync keeps recommendations that carry a change, groups them by source file path, matches
 * each path to a solution document, backs the file up, then has RegistrationRewriter walk the
 * document's syntax tree. The rewriter renames Add* calls whose start position matches a
 * recommendation's location and records a skip when it cannot. Changed trees are written back to
 * the same path, and skips from every stage are gathered into the returned RewriteResult with the
 * backup paths. The Solution passed in is only read; its documents are not replaced with the new
 * text.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using CodeGuard.Core.Promotion;
using CodeGuard.Core.Registration;

namespace CodeGuard.Core.Rewriter;

/// <summary>
/// Rewrites service registrations in code based on promotion recommendations.
/// </summary>
public sealed class CodeRewriter : ICodeRewriter
{
    /// <summary>
    /// Maps each lifetime to the registration method name that produces it; a lifetime missing from
    /// this map makes the indexer in TryRewriteMethodName throw.
    /// </summary>
    private static readonly Dictionary<ServiceLifetime, string> LifetimeMethodNames = new()
    {
        [ServiceLifetime.Transient] = "AddTransient",
        [ServiceLifetime.Scoped] = "AddScoped",
        [ServiceLifetime.Singleton] = "AddSingleton"
    };

    /// <summary>
    /// Applies the recommended lifetime changes to the code.
    /// </summary>
    public async Task<RewriteResult> RewriteAsync(
        Solution solution,
        IReadOnlyList<PromotionRecommendation> recommendations,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(solution);
        ArgumentNullException.ThrowIfNull(recommendations);

        // Recommendations without a change are dropped here, so they never appear as modifications
        // or skips.
        var actionableRecommendations = recommendations.Where(r => r.HasChange).ToList();
        if (actionableRecommendations.Count == 0)
        {
            // Returning early also means no backups are made when there is nothing to change.
            return RewriteResult.Empty;
        }

        var backupPaths = new List<string>();
        var skips = new List<RewriteSkip>();
        int modifiedCount = 0;

        // Group recommendations by file
        var recommendationsByFile = GroupRecommendationsByFile(actionableRecommendations);

        // Cancellation is checked once per file, so a file already being rewritten finishes before
        // the token is observed.
        foreach (var (filePath, fileRecommendations) in recommendationsByFile)
        {
            ct.ThrowIfCancellationRequested();

            // A path that matches no document turns every recommendation for that file into a
            // skip, and the file is neither backed up nor touched.
            var document = FindDocumentByPath(solution, filePath);
            if (document is null)
            {
                foreach (var rec in fileRecommendations)
                {
                    skips.Add(CreateSkip(rec, "Document not found in solution"));
                }
                continue;
            }

            // Create backup
            var backupPath = await CreateBackupAsync(filePath, ct);
            // A failed or impossible backup yields null and does not stop the rewrite of this
            // file.
            if (backupPath is not null)
            {
                backupPaths.Add(backupPath);
            }

            // Rewrite the document
            var (fileModified, fileSkips) = await RewriteDocumentAsync(document, fileRecommendations, ct);
            modifiedCount += fileModified;
            skips.AddRange(fileSkips);
        }

        // The skipped count is simply the number of skip records collected across all files.
        return new RewriteResult(modifiedCount, skips.Count, backupPaths, skips);
    }

    /// <summary>
    /// Recommendations whose location has no source tree are left out silently, without producing a
    /// skip.
    /// </summary>
    private static Dictionary<string, List<PromotionRecommendation>> GroupRecommendationsByFile(
        IEnumerable<PromotionRecommendation> recommendations)
    {
        var result = new Dictionary<string, List<PromotionRecommendation>>();

        foreach (var rec in recommendations)
        {
            var location = rec.Service.Location;
            if (location?.SourceTree is null)
                continue;

            // Paths are grouped with the dictionary's default ordinal, case-sensitive comparison,
            // whereas FindDocumentByPath compares paths ignoring case.
            var filePath = location.SourceTree.FilePath;
            if (!result.TryGetValue(filePath, out var list))
            {
                list = [];
                result[filePath] = list;
            }

            list.Add(rec);
        }

        return result;
    }

    /// <summary>
    /// Scans every document of every project and returns the first whose path matches ignoring
    /// case, or null when none does.
    /// </summary>
    private static Document? FindDocumentByPath(Solution solution, string filePath)
    {
        foreach (var project in solution.Projects)
        {
            foreach (var doc in project.Documents)
            {
                if (string.Equals(doc.FilePath, filePath, StringComparison.OrdinalIgnoreCase))
                {
                    return doc;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the backup path, or null if the source file does not exist on disk or copying it
    /// throws.
    /// </summary>
    private static async Task<string?> CreateBackupAsync(string filePath, CancellationToken ct)
    {
        if (!File.Exists(filePath))
            return null;

        // Generate unique backup path
        var backupPath = filePath + ".bak";
        // Picks the first free name: if "X.cs.bak" exists it tries "X.cs.bak1", then "X.cs.bak2",
        // and so on, so earlier backups are never overwritten.
        int counter = 1;
        while (File.Exists(backupPath))
        {
            backupPath = $"{filePath}.bak{counter}";
            counter++;
        }

        // The catch swallows every exception, cancellation included, and reports it only as a
        // missing backup.
        try
        {
            var content = await File.ReadAllTextAsync(filePath, ct);
            await File.WriteAllTextAsync(backupPath, content, ct);
            return backupPath;
        }
        catch
        {
            // If backup fails, still proceed with rewrite
            return null;
        }
    }

    /// <summary>
    /// Returns how many calls in this document were renamed plus the skips recorded for it; the
    /// file is rewritten only when at least one call changed.
    /// </summary>
    private static async Task<(int ModifiedCount, List<RewriteSkip> Skips)> RewriteDocumentAsync(
        Document document,
        List<PromotionRecommendation> recommendations,
        CancellationToken ct)
    {
        var skips = new List<RewriteSkip>();

        // Without a syntax root nothing can be matched, so each recommendation for this document
        // becomes a skip.
        var root = await document.GetSyntaxRootAsync(ct);
        if (root is null)
        {
            foreach (var rec in recommendations)
            {
                skips.Add(CreateSkip(rec, "Could not get syntax root"));
            }
            return (0, skips);
        }

        // Build a lookup by call site location
        var locationMap = new Dictionary<int, PromotionRecommendation>();
        // Recommendations are keyed by the start offset of their recorded location; if two share a
        // start, the later one replaces the earlier.
        foreach (var rec in recommendations)
        {
            var span = rec.Service.Location?.SourceSpan.Start;
            if (span.HasValue)
            {
                locationMap[span.Value] = rec;
            }
        }

        // Use rewriter to process all registration calls
        var rewriter = new RegistrationRewriter(locationMap, skips);
        // The rewriter appends its skips directly to the same list this method returns.
        var newRoot = rewriter.Visit(root);
        var modified = rewriter.ModifiedCount;

        // Write back the modified document if changes were made
        if (modified > 0 && document.FilePath is not null)
        {
            // ToFullString keeps all trivia, so comments and formatting outside the renamed
            // identifiers are written back unchanged.
            var newSource = newRoot!.ToFullString();
            await File.WriteAllTextAsync(document.FilePath, newSource, ct);
        }

        return (modified, skips);
    }

    /// <summary>
    /// Rebuilds the registration with the recommendation's current lifetime, using Location.None
    /// when no location was recorded.
    /// </summary>
    private static RewriteSkip CreateSkip(PromotionRecommendation rec, string reason)
    {
        return new RewriteSkip(
            new ServiceRegistration(
                rec.Service.ServiceType,
                rec.Service.ImplementationType,
                rec.CurrentLifetime,
                rec.Service.Location ?? Location.None,
                rec.Service.RegistrationKind),
            reason);
    }

    /// <summary>
    /// Syntax rewriter that modifies Add* method calls to use the recommended lifetime.
    /// </summary>
    private sealed class RegistrationRewriter : CSharpSyntaxRewriter
    {
        private readonly Dictionary<int, PromotionRecommendation> _locationMap;
        private readonly List<RewriteSkip> _skips;

        /// <summary>
        /// Structured trivia such as documentation comments is not visited, so only real invocation
        /// syntax is considered.
        /// </summary>
        public RegistrationRewriter(
            Dictionary<int, PromotionRecommendation> locationMap,
            List<RewriteSkip> skips)
            : base(visitIntoStructuredTrivia: false)
        {
            _locationMap = locationMap;
            _skips = skips;
        }

        public int ModifiedCount { get; private set; }

        public override SyntaxNode? VisitInvocationExpression(InvocationExpressionSyntax node)
        {
            var spanStart = node.SpanStart;

            // A match requires the invocation to start exactly at the recorded offset; for
            // "services.AddScoped<IFoo, Foo>()" that is the first character of "services".
            if (_locationMap.TryGetValue(spanStart, out var recommendation))
            {
                // Skip extension-based and factory-based registrations
                if (recommendation.Service.RegistrationKind is
                    RegistrationKind.Extension or
                    RegistrationKind.Factory)
                {
                    var skipRegistration = new ServiceRegistration(
                        recommendation.Service.ServiceType,
                        recommendation.Service.ImplementationType,
                        recommendation.CurrentLifetime,
                        recommendation.Service.Location ?? Location.None,
                        recommendation.Service.RegistrationKind);
                    _skips.Add(new RewriteSkip(
                        skipRegistration,
                        $"Cannot rewrite {recommendation.Service.RegistrationKind} registration - requires manual review"));
                    // Skipped calls are still visited, so nested invocations in their arguments
                    // can be matched.
                    return base.VisitInvocationExpression(node);
                }

                // When a rewrite succeeds, the new node is returned without visiting its children,
                // so matching invocations nested in its arguments are not rewritten.
                var rewritten = TryRewriteMethodName(node, recommendation.RecommendedLifetime);
                if (rewritten is not null)
                {
                    ModifiedCount++;
                    return rewritten;
                }
                else
                {
                    var skipReg = new ServiceRegistration(
                        recommendation.Service.ServiceType,
                        recommendation.Service.ImplementationType,
                        recommendation.CurrentLifetime,
                        recommendation.Service.Location ?? Location.None,
                        recommendation.Service.RegistrationKind);
                    _skips.Add(new RewriteSkip(skipReg, "Could not identify method name to rewrite"));
                }
            }

            // Unmatched invocations are descended into, which lets chained or nested registration
            // calls be found.
            return base.VisitInvocationExpression(node);
        }

        private static InvocationExpressionSyntax? TryRewriteMethodName(
            InvocationExpressionSyntax node,
            ServiceLifetime newLifetime)
        {
            var newMethodName = LifetimeMethodNames[newLifetime];

            // Only calls of the form receiver.Method(...) are handled; any other call shape
            // returns null and becomes a skip.
            switch (node.Expression)
            {
                case MemberAccessExpressionSyntax memberAccess:
                    return RewriteMemberAccess(node, memberAccess, newMethodName);
            }

            return null;
        }

        /// <summary>
        /// Replaces only the method name, keeping the receiver, type arguments, argument list and
        /// the identifier's surrounding trivia, so "services.AddScoped&lt;IFoo, Foo&gt;()" becomes
        /// "services.AddSingleton&lt;IFoo, Foo&gt;()".
        /// </summary>
        private static InvocationExpressionSyntax RewriteMemberAccess(
            InvocationExpressionSyntax node,
            MemberAccessExpressionSyntax memberAccess,
            string newMethodName)
        {
            // Handle both generic and non-generic method calls
            SimpleNameSyntax newName;

            if (memberAccess.Name is GenericNameSyntax genericName)
            {
                var identifier = SyntaxFactory.Identifier(newMethodName)
                    .WithLeadingTrivia(genericName.Identifier.LeadingTrivia);

                newName = SyntaxFactory.GenericName(
                    identifier.WithTrailingTrivia(genericName.Identifier.TrailingTrivia),
                    genericName.TypeArgumentList);
            }
            else
            {
                var identifier = SyntaxFactory.Identifier(newMethodName)
                    .WithLeadingTrivia(memberAccess.Name.GetLeadingTrivia());

                newName = SyntaxFactory.IdentifierName(
                    identifier.WithTrailingTrivia(memberAccess.Name.GetTrailingTrivia()));
            }

            // With and WithName return new nodes, leaving the original tree unchanged for the
            // caller.
            var newMemberAccess = memberAccess.WithName(newName);
            return node.WithExpression(newMemberAccess);
        }
    }
}
