/*
 * Checks a signed capability claim against the parameters submitted for one tool call and, when
 * they agree, packages canonical parameters and any path resolution for execution.
 * TryValidateAndCanonicalize dispatches on the claim's tool and action. Filesystem actions
 * re-resolve the signed target path, network fetches canonicalize the URL against the allowed
 * domains, and process execution normalizes argv and re-resolves the working directory. The
 * restriction is then matched, and a SHA-256 hash of the canonical parameters is compared with the
 * hash carried in the claim. Failures come back as ExecutorAuthorizationFailure codes, and a
 * PathResolutionResult is either disposed here or handed over in the validation context.
 */
using NorvaNo.Contracts.Tools;
using NorvaNo.Common.Serialization;
using NorvaNo.Common.Canonicalization;
using NorvaNo.Common.Filesystem;
using NorvaNo.ExecutorChannel;
using NorvaNo.Executor.Authorization;
using System.Security.Cryptography;
using System.Text;

namespace NorvaNo.Executor.Canonicalization;

public static class ExecutorCanonicalizer
{
    /// <summary>
    /// Parameter key for the unresolved locator string of a filesystem target, submitted next to
    /// the resolved "path" value. Both must equal the signed authority before resolution starts.
    /// </summary>
    public const string PathLocatorKey = "_pathLocator";
    /// <summary>
    /// Parameter key for the working-directory locator in process calls. It is paired with the
    /// resolved "cwd" value in the same way that PathLocatorKey is paired with "path".
    /// </summary>
    public const string CwdLocatorKey = "_cwdLocator";

    /// <summary>
    /// Returns None and sets context only when the restriction matches and the recomputed action
    /// hash equals claims.CanonicalActionHash. Every other outcome leaves context null and returns
    /// a failure code.
    /// </summary>
    internal static ExecutorAuthorizationFailure TryValidateAndCanonicalize(
        CapabilityClaimsV1 claims,
        IReadOnlyDictionary<string, string> parameters,
        IReadOnlyList<PathRootConstraint> resolutionRoots,
        IReadOnlyList<string> allowedDomains,
        out ExecutorValidationContext? context)
    {
        // These checks run outside the try, so a null argument reaches the caller as
        // ArgumentNullException instead of CanonicalizationFailed.
        ArgumentNullException.ThrowIfNull(claims);
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(resolutionRoots);
        ArgumentNullException.ThrowIfNull(allowedDomains);

        context = null;
        // Tracks a resolution that still needs disposal on an early return or a caught exception.
        // It is cleared once ownership moves into the context.
        PathResolutionResult? resolution = null;
        try
        {
            Dictionary<string, string> canonicalParameters;
            string? resolutionFingerprint = null;
            string? executionWorkingDirectoryFingerprint = null;
            ExecutorAuthorizationFailure restrictionMismatch;
            // Only these five tool and action pairs are accepted. Any other pair, such as Network
            // with ReadText, returns UnsupportedAction before the parameters are read.
            switch ((claims.Tool, claims.Action))
            {
                case (CapabilityToolCategory.Filesystem, CapabilityToolAction.ReadText):
                    resolution = ResolveFilesystem(
                        claims,
                        parameters,
                        resolutionRoots,
                        PathOperationIntent.ExistingFileRead);
                    canonicalParameters = BuildFilesystemParameters(parameters, resolution, false);
                    // The resolver's fingerprint of the target is folded into the action hash, so
                    // a claim hashed over a different fingerprint fails the comparison.
                    resolutionFingerprint = resolution.Snapshot!.Fingerprint;
                    restrictionMismatch = MatchFilesystemRestriction(claims, resolution.Snapshot!);
                    break;
                case (CapabilityToolCategory.Filesystem, CapabilityToolAction.WriteText):
                    resolution = ResolveFilesystem(
                        claims,
                        parameters,
                        resolutionRoots,
                        PathOperationIntent.CreateOrReplaceFile);
                    // Only the write case carries the submitted content into the canonical
                    // parameters, so the content is covered by the action hash.
                    canonicalParameters = BuildFilesystemParameters(parameters, resolution, true);
                    resolutionFingerprint = resolution.Snapshot!.Fingerprint;
                    restrictionMismatch = MatchFilesystemRestriction(claims, resolution.Snapshot!);
                    break;
                case (CapabilityToolCategory.Filesystem, CapabilityToolAction.List):
                    resolution = ResolveFilesystem(
                        claims,
                        parameters,
                        resolutionRoots,
                        PathOperationIntent.ExistingDirectoryList);
                    canonicalParameters = BuildFilesystemParameters(parameters, resolution, false);
                    resolutionFingerprint = resolution.Snapshot!.Fingerprint;
                    restrictionMismatch = MatchFilesystemRestriction(claims, resolution.Snapshot!);
                    break;
                // No path is resolved for a fetch, so resolutionFingerprint stays null and the
                // hash uses the shape without a fingerprint field.
                case (CapabilityToolCategory.Network, CapabilityToolAction.HttpFetch):
                    canonicalParameters = CanonicalizeHttpParameters(parameters, allowedDomains);
                    restrictionMismatch = MatchNetworkRestriction(claims);
                    break;
                // The process branch returns the leased working-directory resolution and two
                // fingerprints. If it throws, it has already disposed that resolution itself,
                // because resolution here is only assigned on return.
                case (CapabilityToolCategory.Process, CapabilityToolAction.Execute):
                    (canonicalParameters, resolution, resolutionFingerprint, executionWorkingDirectoryFingerprint, restrictionMismatch) =
                        CanonicalizeProcessParameters(claims, parameters, resolutionRoots, allowedDomains);
                    break;
                default:
                    return ExecutorAuthorizationFailure.UnsupportedAction;
            }

            // Restriction failures are reported before the hash is computed, so they take priority
            // over an action hash mismatch.
            if (restrictionMismatch != ExecutorAuthorizationFailure.None)
            {
                resolution?.Dispose();
                return restrictionMismatch;
            }

            // Computed from the canonical dictionary rather than the submitted one. In the
            // filesystem and network branches, submitted keys that are not copied over take no
            // part in the hash.
            var expectedHash = ComputeActionHashBytes(
                MapTool(claims.Tool),
                MapAction(claims.Action),
                canonicalParameters,
                resolutionFingerprint);
            try
            {
                // FixedTimeEquals returns false when the lengths differ, so a claim hash that is
                // not 32 bytes long fails here as ActionMismatch.
                if (!CryptographicOperations.FixedTimeEquals(expectedHash, claims.CanonicalActionHash))
                {
                    resolution?.Dispose();
                    return ExecutorAuthorizationFailure.ActionMismatch;
                }
            }
            finally
            {
                // The expected digest is wiped whether or not it matched.
                CryptographicOperations.ZeroMemory(expectedHash);
            }

            // The context receives the same canonical parameters that were hashed, plus the open
            // resolution and both fingerprints.
            context = new ExecutorValidationContext(
                MapTool(claims.Tool),
                MapAction(claims.Action),
                canonicalParameters,
                resolution,
                resolutionFingerprint,
                executionWorkingDirectoryFingerprint);
            // Clearing the local hands disposal of the resolution to the context, so nothing here
            // releases it afterwards.
            resolution = null;
            return ExecutorAuthorizationFailure.None;
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or ArgumentException or FormatException or
            NotSupportedException or IOException or UnauthorizedAccessException or
            System.ComponentModel.Win32Exception or System.Security.SecurityException)
        {
            // Exceptions of the listed types, which include every InvalidOperationException the
            // helpers throw, are reported as CanonicalizationFailed after the pending resolution
            // is released.
            resolution?.Dispose();
            return ExecutorAuthorizationFailure.CanonicalizationFailed;
        }
    }

    /// <summary>
    /// Requires the submitted locator and resolved path to equal the signed OperationTarget
    /// authority exactly, then resolves the locator again under the configured roots. On success
    /// the caller owns the returned result and its lease.
    /// </summary>
    private static PathResolutionResult ResolveFilesystem(
        CapabilityClaimsV1 claims,
        IReadOnlyDictionary<string, string> parameters,
        IReadOnlyList<PathRootConstraint> resolutionRoots,
        PathOperationIntent intent)
    {
        // SingleOrDefault throws if more than one OperationTarget authority is present. The catch
        // above turns that into CanonicalizationFailed.
        var authority = claims.PathAuthorities.SingleOrDefault(
            authority => authority.Purpose == CapabilityPathPurpose.OperationTarget);
        // The intent must agree too. For example, a List call needs an authority signed for
        // ExistingDirectoryList.
        if (authority is null ||
            authority.Intent != MapIntent(intent) ||
            !parameters.TryGetValue(PathLocatorKey, out var locator) ||
            !string.Equals(locator, authority.Locator, StringComparison.Ordinal) ||
            !parameters.TryGetValue("path", out var resolved) ||
            !string.Equals(resolved, authority.ResolvedPath, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Filesystem parameters do not match the authenticated target.");
        }

        // Resolution starts from the locator, not the submitted resolved path. The fresh values
        // are compared with the authority later in MatchFilesystemRestriction.
        var actual = RealPathResolver.ResolveConstrained(locator, resolutionRoots, intent);
        if (!actual.Success || actual.Snapshot is null || actual.Lease is null)
        {
            // A failed result is disposed before throwing, because the caller never receives it to
            // release.
            actual.Dispose();
            throw new InvalidOperationException("Filesystem resolution failed safely.");
        }

        return actual;
    }

    /// <summary>
    /// Rebuilds filesystem parameters from the fresh snapshot rather than from submitted values,
    /// and drops any other keys. For a write, the content is added as submitted.
    /// </summary>
    private static Dictionary<string, string> BuildFilesystemParameters(
        IReadOnlyDictionary<string, string> parameters,
        PathResolutionResult resolution,
        bool includeContent)
    {
        var snapshot = resolution.Snapshot!;
        var result = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [PathLocatorKey] = snapshot.LocatorPath,
            ["path"] = snapshot.ResolvedPath
        };
        if (includeContent)
        {
            // Content may be an empty string; only a missing or null value is rejected.
            if (!parameters.TryGetValue("content", out var content) || content is null)
            {
                throw new InvalidOperationException("Write content is required.");
            }

            result["content"] = content;
        }

        return result;
    }

    /// <summary>
    /// Accepts only a non-blank url and a method of exactly "GET". A lower-case "get" is rejected
    /// because the comparison is ordinal. All other keys are dropped.
    /// </summary>
    private static Dictionary<string, string> CanonicalizeHttpParameters(
        IReadOnlyDictionary<string, string> parameters,
        IReadOnlyList<string> allowedDomains)
    {
        if (!parameters.TryGetValue("url", out var url) || string.IsNullOrWhiteSpace(url))
        {
            throw new InvalidOperationException("A URL is required.");
        }
        if (!parameters.TryGetValue("method", out var method) ||
            !string.Equals(method, "GET", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The canonical HTTP method is invalid.");
        }

        // An empty domain list is rejected here before UrlCanonicalizer sees it.
        if (allowedDomains.Count == 0)
        {
            throw new InvalidOperationException("No network authority is present.");
        }

        // The canonical URL returned here, not the submitted one, is what gets hashed.
        var canonical = UrlCanonicalizer.Canonicalize(url, allowedDomains);
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["url"] = canonical,
            ["method"] = "GET"
        };
    }

    /// <summary>
    /// Returns the canonical parameters, the leased working-directory resolution, the
    /// argument-scope fingerprint, the fingerprint of the directory in use, and the restriction
    /// result. The caller must dispose the returned resolution.
    /// </summary>
    private static (
        Dictionary<string, string> CanonicalParameters,
        PathResolutionResult CwdResolution,
        string ProgramResolutionFingerprint,
        string ScopeResolutionFingerprint,
        ExecutorAuthorizationFailure RestrictionMismatch)
        CanonicalizeProcessParameters(
        CapabilityClaimsV1 claims,
        IReadOnlyDictionary<string, string> parameters,
        IReadOnlyList<PathRootConstraint> resolutionRoots,
        IReadOnlyList<string> allowedDomains)
    {
        // As with the filesystem target, a duplicate Executable or WorkingDirectory authority
        // makes SingleOrDefault throw.
        var programAuthority = claims.PathAuthorities.SingleOrDefault(
            authority => authority.Purpose == CapabilityPathPurpose.Executable);
        var cwdAuthority = claims.PathAuthorities.SingleOrDefault(
            authority => authority.Purpose == CapabilityPathPurpose.WorkingDirectory);
        // The program may be submitted as either the signed locator or the signed resolved path.
        // The working directory must match both its locator and its resolved path.
        if (programAuthority is null ||
            cwdAuthority is null ||
            !parameters.TryGetValue("program", out var program) ||
            (!string.Equals(program, programAuthority.Locator, StringComparison.Ordinal) &&
            !string.Equals(program, programAuthority.ResolvedPath, StringComparison.Ordinal)) ||
            !parameters.TryGetValue(CwdLocatorKey, out var cwd) ||
            !string.Equals(cwd, cwdAuthority.Locator, StringComparison.Ordinal) ||
            !parameters.TryGetValue("cwd", out var cwdResolved) ||
            !string.Equals(cwdResolved, cwdAuthority.ResolvedPath, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Process parameters do not match authenticated path authority.");
        }

        // Only the root paths reach argv normalization; the full constraints are used for the
        // later path resolutions.
        var exactRoots = resolutionRoots.Select(root => root.Path).ToArray();
        var normalized = ArgvNormalizer.NormalizeCanonical(parameters, exactRoots);
        var canonicalParameters = new Dictionary<string, string>(normalized.CanonicalParameters, StringComparer.Ordinal);
        // The submitted programHash must equal the normalizer's hash under an ordinal comparison,
        // so any difference in the text, including letter case, fails.
        if (!parameters.TryGetValue("programHash", out var submittedProgramHash) ||
            !string.Equals(submittedProgramHash, normalized.ProgramHash, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The pinned binary hash is not canonical.");
        }

        if (!parameters.TryGetValue("timeoutSeconds", out var submittedTimeout))
        {
            throw new InvalidOperationException("A canonical process timeout is required.");
        }
        // The timeout is normalized first, because the restriction check parses the normalized
        // text.
        canonicalParameters["timeoutSeconds"] = ArgvNormalizer.NormalizeTimeout(submittedTimeout);
        // This value check runs before the working directory is resolved, so a mismatch throws
        // without acquiring a lease. MatchProcessRestriction repeats it together with the path
        // checks.
        if (!MatchesProcessValueRestriction(claims, normalized, canonicalParameters))
        {
            throw new InvalidOperationException("Process parameters do not match authenticated restrictions.");
        }

        // Resolved with a lease. From here until return, any exception disposes this result in the
        // catch below.
        var cwdResolution = RealPathResolver.ResolveConstrained(
            cwd,
            resolutionRoots,
            PathOperationIntent.ExistingDirectoryCwd);
        if (!cwdResolution.Success || cwdResolution.Snapshot is null || cwdResolution.Lease is null)
        {
            cwdResolution.Dispose();
            throw new InvalidOperationException("Working-directory resolution failed safely.");
        }

        try
        {
            // The submitted cwd values are replaced by those from the fresh snapshot, so the
            // hashed parameters describe the directory as resolved.
            canonicalParameters[CwdLocatorKey] = cwdResolution.Snapshot.LocatorPath;
            canonicalParameters["cwd"] = cwdResolution.Snapshot.ResolvedPath;
            // Arguments are analysed relative to the resolved working directory's locator. Any
            // out-of-scope access reported by the analysis fails the call.
            var analysis = ArgvNormalizer.CollectOutOfScopeAccessesConstrained(
                normalized.Args,
                cwdResolution.Snapshot.LocatorPath,
                resolutionRoots,
                allowedDomains);
            if (analysis.HasOutOfScope)
            {
                throw new InvalidOperationException("Process arguments exceed authenticated scope.");
            }

            // A second resolution of the resolved directory, taken without a lease,
            // yields the fingerprint of the directory as it will actually be used. It is disposed
            // on return.
            using var scopeUse = RealPathResolver.ResolveConstrained(
                cwdResolution.Snapshot.ResolvedPath,
                resolutionRoots,
                PathOperationIntent.ExistingDirectoryCwd,
                acquireLease: false);
            if (!scopeUse.Success || scopeUse.Snapshot is null)
            {
                throw new InvalidOperationException("Working-directory use path could not be verified.");
            }

            // A mismatch here is returned as a value rather than thrown, so the caller disposes
            // the resolution and reports RestrictionMismatch.
            var restrictionMismatch = MatchProcessRestriction(
                claims,
                normalized,
                canonicalParameters,
                cwdResolution.Snapshot);
            // analysis.ResolutionFingerprint becomes the caller's resolutionFingerprint, which
            // enters the action hash. The scopeUse fingerprint is carried separately as the
            // working-directory fingerprint.
            return (
                canonicalParameters,
                cwdResolution,
                analysis.ResolutionFingerprint,
                scopeUse.Snapshot.Fingerprint,
                restrictionMismatch);
        }
        catch
        {
            // Disposes the leased resolution on any failure after it was acquired, then rethrows
            // so the caller's filter can classify the exception.
            cwdResolution.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Passes only when the claim carries a filesystem restriction and exactly one OperationTarget
    /// authority, and that authority agrees field by field with the fresh snapshot.
    /// </summary>
    private static ExecutorAuthorizationFailure MatchFilesystemRestriction(
        CapabilityClaimsV1 claims,
        PathResolutionSnapshot? snapshot)
    {
        if (snapshot is null ||
            claims.Restriction is not FilesystemCapabilityRestrictionV1 restriction)
        {
            return ExecutorAuthorizationFailure.RestrictionMismatch;
        }

        var primaryAuthority = claims.PathAuthorities.SingleOrDefault(
            authority => authority.Purpose == CapabilityPathPurpose.OperationTarget);
        // The signed operation intent must equal the intent the path was resolved for. For
        // example, an ExistingFileRead restriction cannot authorize a CreateOrReplaceFile resolution.
        if (primaryAuthority is null ||
            restriction.OperationIntent != MapIntent(snapshot.Intent) ||
            !AuthorityMatchesSnapshot(primaryAuthority, snapshot))
        {
            return ExecutorAuthorizationFailure.RestrictionMismatch;
        }

        return ExecutorAuthorizationFailure.None;
    }

    /// <summary>
    /// Checks only the restriction type and the method. Domain limits are applied through
    /// allowedDomains in CanonicalizeHttpParameters.
    /// </summary>
    private static ExecutorAuthorizationFailure MatchNetworkRestriction(CapabilityClaimsV1 claims)
    {
        if (claims.Restriction is not NetworkCapabilityRestrictionV1 restriction ||
            restriction.Method != CapabilityHttpMethod.Get)
        {
            return ExecutorAuthorizationFailure.RestrictionMismatch;
        }

        return ExecutorAuthorizationFailure.None;
    }

    /// <summary>
    /// Adds path checks to the value checks. The working-directory authority must match the leased
    /// snapshot, and the program authority must name the normalized program path and still resolve
    /// to its signed snapshot.
    /// </summary>
    private static ExecutorAuthorizationFailure MatchProcessRestriction(
        CapabilityClaimsV1 claims,
        ArgvNormalizationResult normalized,
        IReadOnlyDictionary<string, string> canonicalParameters,
        PathResolutionSnapshot cwdSnapshot)
    {
        if (!MatchesProcessValueRestriction(claims, normalized, canonicalParameters))
        {
            return ExecutorAuthorizationFailure.RestrictionMismatch;
        }

        var cwdAuthority = claims.PathAuthorities.SingleOrDefault(
            authority => authority.Purpose == CapabilityPathPurpose.WorkingDirectory);
        var programAuthority = claims.PathAuthorities.SingleOrDefault(
            authority => authority.Purpose == CapabilityPathPurpose.Executable);
        // ProgramPath may equal either the signed locator or the signed resolved path, the same
        // rule applied to the submitted program.
        if (cwdAuthority is null ||
            programAuthority is null ||
            !AuthorityMatchesSnapshot(cwdAuthority, cwdSnapshot) ||
            (!string.Equals(programAuthority.Locator, normalized.ProgramPath, StringComparison.Ordinal) &&
            !string.Equals(programAuthority.ResolvedPath, normalized.ProgramPath, StringComparison.Ordinal)) ||
            !VerifyExactPathAuthority(programAuthority))
        {
            return ExecutorAuthorizationFailure.RestrictionMismatch;
        }

        // Every argument path authority must still resolve to exactly its
        // signed snapshot. A single stale entry fails the whole claim.
        foreach (var path in claims.PathAuthorities.Where(
            path => path.Purpose is CapabilityPathPurpose.ArgumentPath))
        {
            if (!VerifyExactPathAuthority(path))
            {
                return ExecutorAuthorizationFailure.RestrictionMismatch;
            }
        }

        return ExecutorAuthorizationFailure.None;
    }

    /// <summary>
    /// Compares the signed process restriction with the normalized call. The environment profile,
    /// output limit, argument count, binary hash, argv digest and timeout must all agree.
    /// </summary>
    private static bool MatchesProcessValueRestriction(
        CapabilityClaimsV1 claims,
        ArgvNormalizationResult normalized,
        IReadOnlyDictionary<string, string> canonicalParameters)
    {
        if (claims.Restriction is not ProcessCapabilityRestrictionV1 restriction ||
            restriction.EnvironmentProfile != CapabilityProcessEnvironmentProfile.SanitizedProcessV1 ||
            restriction.MaximumOutputBytes != CapabilityEnvelopeConstants.ProcessOutputBytesPerStream ||
            restriction.ArgvCount != normalized.Args.Count)
        {
            return false;
        }

        byte[] binaryHash;
        try
        {
            // Convert.FromHexString throws FormatException for an odd length or a non-hex
            // character. That case counts as a mismatch rather than an error.
            binaryHash = Convert.FromHexString(normalized.ProgramHash);
        }
        catch (FormatException)
        {
            return false;
        }

        try
        {
            if (!CryptographicOperations.FixedTimeEquals(binaryHash, restriction.BinarySha256))
            {
                return false;
            }
        }
        finally { CryptographicOperations.ZeroMemory(binaryHash); }

        // Computed by the shared restriction digest helper from the normalized arguments, and
        // wiped after the comparison.
        var argvDigest = CapabilityRestrictionDigest.ComputeArgvDigestV1(normalized.Args);
        try
        {
            if (!CryptographicOperations.FixedTimeEquals(argvDigest, restriction.ArgvDigest))
            {
                return false;
            }
        }
        finally { CryptographicOperations.ZeroMemory(argvDigest); }

        // NumberStyles.None accepts only plain digits, so "+30" or " 30" fails. "30" gives 30 *
        // 1000 = 30000, which must equal TimeoutMilliseconds. The checked multiply throws
        // OverflowException instead of wrapping for values above int.MaxValue / 1000.
        if (!canonicalParameters.TryGetValue("timeoutSeconds", out var timeoutText) ||
            !int.TryParse(
            timeoutText,
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture,
            out var timeoutSeconds) ||
            checked(timeoutSeconds * 1000) != restriction.TimeoutMilliseconds)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Re-resolves a signed authority's locator without a lease, confined to a single root derived
    /// from the authority. It passes only if the new snapshot matches on every field that
    /// AuthorityMatchesSnapshot compares.
    /// </summary>
    private static bool VerifyExactPathAuthority(CapabilityPathAuthorityV1 authority)
    {
        var intent = MapIntent(authority.Intent);
        PathResolutionResult result;
        // A directory root has no root to constrain it, so it is resolved with an empty root
        // list.
        if (intent == PathOperationIntent.DirectoryRoot)
        {
            result = RealPathResolver.ResolveConstrained(
                authority.Locator,
                Array.Empty<PathRootConstraint>(),
                intent,
                acquireLease: false);
        }
        else
        {
            // The root is the first non-blank value among ResolvedRoot, NearestExistingAncestor
            // and the parent of ResolvedPath. For example, with the first two blank and
            // ResolvedPath "/work/out/a.txt", the root is "/work/out".
            var constrainedRoot = !string.IsNullOrWhiteSpace(authority.ResolvedRoot)
                ? authority.ResolvedRoot
                : (!string.IsNullOrWhiteSpace(authority.NearestExistingAncestor)
                    ? authority.NearestExistingAncestor
                    : Path.GetDirectoryName(authority.ResolvedPath));
            // GetDirectoryName returns null for a filesystem root such as "/". That leaves no
            // root, so the check fails.
            if (string.IsNullOrWhiteSpace(constrainedRoot))
            {
                return false;
            }

            result = RealPathResolver.ResolveConstrained(
                authority.Locator,
                new[] { new PathRootConstraint(constrainedRoot) },
                intent,
                acquireLease: false);
        }

        // The unleased result is disposed after the comparison, whatever its outcome.
        using (result)
        {
            return result.Success && result.Snapshot is not null && AuthorityMatchesSnapshot(authority, result.Snapshot);
        }
    }

    /// <summary>
    /// Requires intent, existence, entry kind, locator, resolved path and fingerprint to agree,
    /// with strings compared ordinally. A difference in any one of them fails the match.
    /// </summary>
    internal static bool AuthorityMatchesSnapshot(
        CapabilityPathAuthorityV1 authority,
        PathResolutionSnapshot snapshot) =>
        authority.Intent == MapIntent(snapshot.Intent) &&
        authority.TargetExists == snapshot.TargetExists &&
        authority.TargetKind == MapEntryKind(snapshot.TargetKind) &&
        string.Equals(authority.Locator, snapshot.LocatorPath, StringComparison.Ordinal) &&
        string.Equals(authority.ResolvedPath, snapshot.ResolvedPath, StringComparison.Ordinal) &&
        string.Equals(authority.Fingerprint, snapshot.Fingerprint, StringComparison.Ordinal);

    /// <summary>
    /// Computes the canonical action hash as digest bytes. Callers must zero them after use.
    /// </summary>
    public static byte[] ComputeActionHashBytes(
        ToolCategory tool,
        ToolAction action,
        IReadOnlyDictionary<string, string> parameters,
        string? resolutionFingerprint = null)
    {
        // Parameters are inserted in ordinal key order. For a write the order is _pathLocator,
        // content, path, because '_' sorts before lower-case letters.
        var ordered = parameters
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .ToDictionary(pair => pair.Key, pair => pair.Value);

        // A null or empty fingerprint selects the three-field object, so an empty fingerprint
        // hashes the same as no fingerprint at all.
        var canonicalJson = string.IsNullOrEmpty(resolutionFingerprint)
            ? CanonicalJson.Serialize(new
            {
                tool = tool.ToString(),
                action = action.ToString(),
                parameters = ordered
            })
            : CanonicalJson.Serialize(new
            {
                tool = tool.ToString(),
                action = action.ToString(),
                parameters = ordered,
                resolutionFingerprint
            });

        // The UTF-8 bytes of the JSON are wiped after hashing. The returned 32-byte digest is left
        // for the caller to zero.
        var bytes = Encoding.UTF8.GetBytes(canonicalJson);
        try
        {
            return SHA256.HashData(bytes);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// Convenience hexadecimal form. This transient string cannot be zeroed because .NET
    /// strings are immutable; security-critical callers should use ComputeActionHashBytes.
    /// </summary>
    public static string ComputeActionHash(
        ToolCategory tool,
        ToolAction action,
        IReadOnlyDictionary<string, string> parameters,
        string? resolutionFingerprint = null)
    {
        var digest = ComputeActionHashBytes(tool, action, parameters, resolutionFingerprint);
        try
        {
            // Produces 64 lower-case hex characters for the 32-byte digest.
            return Convert.ToHexStringLower(digest);
        }
        finally { CryptographicOperations.ZeroMemory(digest); }
    }

    /// <summary>
    /// Translates the claim's tool enum to the executor's. An unknown value throws
    /// ArgumentOutOfRangeException, an ArgumentException, which becomes CanonicalizationFailed when
    /// raised inside TryValidateAndCanonicalize.
    /// </summary>
    internal static ToolCategory MapTool(CapabilityToolCategory tool) => tool switch
    {
        CapabilityToolCategory.Filesystem => ToolCategory.Filesystem,
        CapabilityToolCategory.Network => ToolCategory.Network,
        CapabilityToolCategory.Process => ToolCategory.Process,
        _ => throw new ArgumentOutOfRangeException(nameof(tool))
    };

    /// <summary>
    /// The same one-to-one translation for actions, with the same exception for any value outside
    /// the five listed.
    /// </summary>
    internal static ToolAction MapAction(CapabilityToolAction action) => action switch
    {
        CapabilityToolAction.ReadText => ToolAction.ReadText,
        CapabilityToolAction.WriteText => ToolAction.WriteText,
        CapabilityToolAction.List => ToolAction.List,
        CapabilityToolAction.HttpFetch => ToolAction.HttpFetch,
        CapabilityToolAction.Execute => ToolAction.Execute,
        _ => throw new ArgumentOutOfRangeException(nameof(action))
    };

    /// <summary>
    /// Maps a resolver intent to the signed intent, so a resolved snapshot can be compared with an
    /// authority.
    /// </summary>
    internal static CapabilityPathIntent MapIntent(PathOperationIntent intent) => intent switch
    {
        PathOperationIntent.ExistingFileRead => CapabilityPathIntent.ExistingFileRead,
        PathOperationIntent.CreateOrReplaceFile => CapabilityPathIntent.CreateOrReplaceFile,
        PathOperationIntent.ExistingDirectoryList => CapabilityPathIntent.ExistingDirectoryList,
        PathOperationIntent.ExistingDirectoryCwd => CapabilityPathIntent.ExistingDirectoryCwd,
        PathOperationIntent.DirectoryRoot => CapabilityPathIntent.DirectoryRoot,
        _ => throw new ArgumentOutOfRangeException(nameof(intent))
    };

    /// <summary>
    /// The reverse of the overload above, used to pick the resolver intent for a signed authority.
    /// </summary>
    internal static PathOperationIntent MapIntent(CapabilityPathIntent intent) => intent switch
    {
        CapabilityPathIntent.ExistingFileRead => PathOperationIntent.ExistingFileRead,
        CapabilityPathIntent.CreateOrReplaceFile => PathOperationIntent.CreateOrReplaceFile,
        CapabilityPathIntent.ExistingDirectoryList => PathOperationIntent.ExistingDirectoryList,
        CapabilityPathIntent.ExistingDirectoryCwd => PathOperationIntent.ExistingDirectoryCwd,
        CapabilityPathIntent.DirectoryRoot => PathOperationIntent.DirectoryRoot,
        _ => throw new ArgumentOutOfRangeException(nameof(intent))
    };

    /// <summary>
    /// Maps resolver entry kinds to signed kinds for the TargetKind comparison in
    /// AuthorityMatchesSnapshot.
    /// </summary>
    internal static CapabilityPathEntryKind MapEntryKind(ResolvedEntryKind kind) => kind switch
    {
        ResolvedEntryKind.Missing => CapabilityPathEntryKind.Missing,
        ResolvedEntryKind.RegularFile => CapabilityPathEntryKind.RegularFile,
        ResolvedEntryKind.Directory => CapabilityPathEntryKind.Directory,
        ResolvedEntryKind.SymbolicLink => CapabilityPathEntryKind.SymbolicLink,
        ResolvedEntryKind.Other => CapabilityPathEntryKind.Other,
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };
}
