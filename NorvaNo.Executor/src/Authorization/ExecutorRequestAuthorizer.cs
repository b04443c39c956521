/*
 * Checks a capability-scoped tool request and, if it passes, packages the claims, derived policy
 * and canonicalized parameters into a PreparedExecutionRequest. TryPrepare first enforces an exact
 * parameter key set with per-key byte limits. It then derives resolution roots and allowed hosts
 * from the claims and passes everything to ExecutorCanonicalizer. Failures come back as an
 * ExecutorAuthorizationFailure value rather than an exception, and the canonicalization context is
 * either disposed here or owned by the returned request.
 */
using System.Text;
using NorvaNo.Common.Filesystem;
using NorvaNo.Executor.Canonicalization;
using NorvaNo.ExecutorChannel;

namespace NorvaNo.Executor.Authorization;

/// <summary>
/// None is the only success value, and TryPrepare returns it only when prepared is non-null.
/// </summary>
internal enum ExecutorAuthorizationFailure
{
    None,
    InvalidParameters,
    UnsupportedAction,
    CanonicalizationFailed,
    ActionMismatch,
    RestrictionMismatch,
    ScopeDenied
}

internal static class ExecutorRequestAuthorizer
{
    private const int MaximumUrlBytes = 16 * 1024;
    /// <summary>
    /// Strict mode throws on unpaired surrogates instead of substituting a replacement character,
    /// and HasBoundedCanonicalText turns that throw into a rejection.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    internal static ExecutorAuthorizationFailure TryPrepare(
        CapabilityClaimsV1 claims,
        IReadOnlyDictionary<string, string> parameters,
        out PreparedExecutionRequest? prepared)
    {
        ArgumentNullException.ThrowIfNull(claims);
        ArgumentNullException.ThrowIfNull(parameters);
        prepared = null;

        if (!HasExactParameterSchema(claims, parameters))
        {
            return ExecutorAuthorizationFailure.InvalidParameters;
        }

        // A null or empty fingerprint becomes null, so that root is constrained by its locator
        // alone.
        var resolutionRoots = claims.PathAuthorities
            .Where(authority => authority.Purpose == CapabilityPathPurpose.ResolutionRoot)
            .Select(authority => new PathRootConstraint(
                authority.Locator,
                string.IsNullOrEmpty(authority.Fingerprint) ? null : authority.Fingerprint))
            .ToArray();
        var allowedDomains = claims.DomainAuthorities
            .Select(authority => authority.Host)
            .ToArray();
        var failure = ExecutorCanonicalizer.TryValidateAndCanonicalize(
            claims,
            parameters,
            resolutionRoots,
            allowedDomains,
            out var context);
        // A None result with no context is reported as CanonicalizationFailed, so success is never
        // returned without a context; a context that comes back alongside a failure is disposed
        // here.
        if (failure != ExecutorAuthorizationFailure.None || context is null)
        {
            context?.Dispose();
            return failure == ExecutorAuthorizationFailure.None
                ? ExecutorAuthorizationFailure.CanonicalizationFailed
                : failure;
        }

        prepared = new PreparedExecutionRequest(
            claims,
            Array.AsReadOnly(resolutionRoots),
            Array.AsReadOnly(allowedDomains),
            context);
        return ExecutorAuthorizationFailure.None;
    }

    private static bool HasExactParameterSchema(
        CapabilityClaimsV1 claims,
        IReadOnlyDictionary<string, string> parameters)
    {
        // Any other tool/action pair gets an empty key list, which the length check below rejects.
        var keys = claims.Tool is CapabilityToolCategory.Filesystem
                && claims.Action is CapabilityToolAction.ReadText or CapabilityToolAction.List
            ? ["path", "_pathLocator"]
            : claims.Tool is CapabilityToolCategory.Filesystem && claims.Action is CapabilityToolAction.WriteText
            ? ["path", "_pathLocator", "content"]
            : claims.Tool is CapabilityToolCategory.Network && claims.Action is CapabilityToolAction.HttpFetch
            ? ["url", "method"]
            : claims.Tool is CapabilityToolCategory.Process && claims.Action is CapabilityToolAction.Execute
            ? ["program", "programHash", "args", "cwd", "_cwdLocator", "timeoutSeconds"]
            : Array.Empty<string>();

        // Because the count must match and every expected key must be present, any extra or
        // misspelled key fails.
        if (keys.Length == 0 || parameters.Count != keys.Length)
        {
            return false;
        }

        foreach (var key in keys)
        {
            if (!parameters.TryGetValue(key, out var value) || value is null)
            {
                return false;
            }

            if (!HasBoundedCanonicalText(key, value))
            {
                return false;
            }
        }

        return true;
    }

    private static bool HasBoundedCanonicalText(string key, string value)
    {
        // Content is exempt from both the byte limit and the UTF-8 validity check.
        if (key == "content")
        {
            return true;
        }

        // Limits count UTF-8 bytes, not characters: a path of 600 'é' characters is 1200 bytes and
        // fails the 1024 default.
        var maximumBytes = key switch
        {
            "url" => MaximumUrlBytes,
            "args" => 128 * 1024,
            "programHash" => 64,
            "method" => 8,
            "timeoutSeconds" => 16,
            _ => 1024
        };
        try
        {
            return StrictUtf8.GetByteCount(value) <= maximumBytes;
        }
        catch (EncoderFallbackException)
        {
            return false;
        }
    }
}
