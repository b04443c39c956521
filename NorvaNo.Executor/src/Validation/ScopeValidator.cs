using NorvaNo.Common.Canonicalization;
using NorvaNo.Common.Filesystem;
using NorvaNo.Executor.Authorization;
using NorvaNo.Executor.Canonicalization;
using NorvaNo.ExecutorChannel;

namespace NorvaNo.Executor.Validation;

/// <summary>
/// The last scope check before a consumed capability runs: the validated action must still be the
/// claimed one, a held path lease must still name the same object inside its roots, and a URL's
/// host must be one of the claimed domains.
/// </summary>
internal static class ScopeValidator
{
    internal static ExecutorAuthorizationFailure Validate(
        CapabilityClaimsV1 claims,
        ExecutorValidationContext context,
        IReadOnlyList<PathRootConstraint> resolutionRoots,
        IReadOnlyList<string> allowedDomains)
    {
        ArgumentNullException.ThrowIfNull(claims);
        ArgumentNullException.ThrowIfNull(context);
        try
        {
            if (context.Tool != ExecutorCanonicalizer.MapTool(claims.Tool) ||
                context.Action != ExecutorCanonicalizer.MapAction(claims.Action))
            {
                return ExecutorAuthorizationFailure.ScopeDenied;
            }

            switch (claims.Tool)
            {
                case CapabilityToolCategory.Filesystem:
                case CapabilityToolCategory.Process:
                    // Both hold a lease (the target, or the working directory) taken against the
                    // claimed roots; it must still identify the object that was resolved.
                    if (resolutionRoots.Count == 0 || context.PathLease is not { } lease || !lease.RevalidateIdentity())
                    {
                        return ExecutorAuthorizationFailure.ScopeDenied;
                    }
                    return ExecutorAuthorizationFailure.None;
                case CapabilityToolCategory.Network:
                    if (!context.CanonicalParameters.TryGetValue("url", out var url) ||
                        !Uri.TryCreate(url, UriKind.Absolute, out var parsed) ||
                        !UrlCanonicalizer.IsDomainAllowed(parsed.IdnHost, allowedDomains))
                    {
                        return ExecutorAuthorizationFailure.ScopeDenied;
                    }
                    return ExecutorAuthorizationFailure.None;
                default:
                    return ExecutorAuthorizationFailure.ScopeDenied;
            }
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or ArgumentException or IOException or
            UnauthorizedAccessException or ObjectDisposedException)
        {
            return ExecutorAuthorizationFailure.ScopeDenied;
        }
    }
}
