using CodeGuard.Core.Registration;

namespace CodeGuard.Core.Rewriter;

/// <summary>
/// Records a skipped rewrite with the reason.
/// </summary>
public sealed record RewriteSkip(ServiceRegistration Registration, string Reason);
