/*
 * Rewrites a Roslyn solution asynchronously from the promotion recommendations and reports the
 * outcome as a RewriteResult.
 */
using CodeGuard.Core.Promotion;
using Microsoft.CodeAnalysis;

namespace CodeGuard.Core.Rewriter;

public interface ICodeRewriter
{
    Task<RewriteResult> RewriteAsync(
        Solution solution,
        IReadOnlyList<PromotionRecommendation> recommendations,
        CancellationToken ct = default);
}
