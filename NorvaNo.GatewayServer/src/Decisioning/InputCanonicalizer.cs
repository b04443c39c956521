/*
 * Builds, for each governed tool request, the parameters sent to the executor, the hash the
 * executor checks, and the authorities and restriction placed in the capability. Canonicalize
 * picks a builder by tool and action; Filesystem, HttpFetch and Process each validate their
 * inputs, resolve them through RealPathResolver, UrlCanonicalizer or ArgvNormalizer, and finish
 * with ComputeActionHash. The class holds no state, and its own rejections are thrown as
 * InvalidOperationException before any action is returned.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorvaNo.Common.Canonicalization;
using NorvaNo.Common.Filesystem;
using NorvaNo.Common.Serialization;
using NorvaNo.Contracts.Tools;
using NorvaNo.ExecutorChannel;

namespace NorvaNo.GatewayServer.Decisioning;

/// <summary>
/// Turns an agent's raw tool parameters into the canonical action the executor re-derives: paths
/// resolved under the workspace roots (NorvaNo.Common's RealPathResolver), URLs against the allowed domains
/// (UrlCanonicalizer), exec requests through ArgvNormalizer, and the canonical action hash over
/// tool, action, sorted parameters and resolution fingerprint exactly as the executor hashes it.
/// Anything that does not canonicalize throws InvalidOperationException with a safe message.
/// </summary>
public static class InputCanonicalizer
{
    /// <summary>
    /// Key under which the locator path travels next to the resolved path; being in the executor
    /// parameters, it is also hashed.
    /// </summary>
    public const string PathLocatorKey = "_pathLocator";
    public const int MaximumCorrelationIdLength = 128;

    /// <summary>A correlation id is non-blank and at most 128 characters.</summary>
    public static bool IsValidCorrelationId(string? correlationId) =>
        !string.IsNullOrWhiteSpace(correlationId) && correlationId.Length <= MaximumCorrelationIdLength;

    /// <summary>
    /// Read, write and list differ only in the path intent handed to Filesystem; any other pair,
    /// such as Filesystem with Execute, throws naming tool.action.
    /// </summary>
    internal static CanonicalToolAction Canonicalize(
        ToolCategory tool,
        ToolAction action,
        IReadOnlyDictionary<string, string> parameters,
        ExecutionAuthoritySnapshot authority) => (tool, action) switch
        {
            (ToolCategory.Filesystem, ToolAction.ReadText) => Filesystem(action, PathOperationIntent.ExistingFileRead, parameters, authority),
            (ToolCategory.Filesystem, ToolAction.WriteText) => Filesystem(action, PathOperationIntent.CreateOrReplaceFile, parameters, authority),
            (ToolCategory.Filesystem, ToolAction.List) => Filesystem(action, PathOperationIntent.ExistingDirectoryList, parameters, authority),
            (ToolCategory.Network, ToolAction.HttpFetch) => HttpFetch(parameters, authority),
            (ToolCategory.Process, ToolAction.Execute) => Process(parameters, authority),
            _ => throw new InvalidOperationException($"{tool}.{action} is not a governed action."),
        };

    /// <summary>SHA-256 over the canonical JSON of tool, action, ordinal-sorted parameters and the fingerprint (left out when empty).</summary>
    public static byte[] ComputeActionHash(
        ToolCategory tool,
        ToolAction action,
        IReadOnlyDictionary<string, string> parameters,
        string? resolutionFingerprint = null)
    {
        // Sorting by ordinal key fixes the parameter order, so the same pairs hash the same
        // however the caller's dictionary was filled.
        var ordered = parameters
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .ToDictionary(pair => pair.Key, pair => pair.Value);
        // Null and empty fingerprints both leave the property out, so they hash alike, and
        // differently from any non-empty fingerprint.
        var canonicalJson = string.IsNullOrEmpty(resolutionFingerprint)
            ? CanonicalJson.Serialize(new { tool = tool.ToString(), action = action.ToString(), parameters = ordered })
            : CanonicalJson.Serialize(new { tool = tool.ToString(), action = action.ToString(), parameters = ordered, resolutionFingerprint });
        return SHA256.HashData(Encoding.UTF8.GetBytes(canonicalJson));
    }

    private static CanonicalToolAction Filesystem(
        ToolAction action,
        PathOperationIntent intent,
        IReadOnlyDictionary<string, string> parameters,
        ExecutionAuthoritySnapshot authority)
    {
        // Missing, empty or whitespace-only paths are refused before any filesystem resolution.
        if (!parameters.TryGetValue("path", out var path) || string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidOperationException("A path is required.");
        }

        // Resolution is constrained to the workspace roots for the given intent, with no lease
        // taken; the result is disposed when the method returns, after its snapshot values have
        // been copied out.
        using var resolved = RealPathResolver.ResolveConstrained(path, authority.WorkspaceRoots, intent, acquireLease: false);
        var snapshot = resolved.Snapshot;
        // Success alone is not enough: a null snapshot also fails, and the resolver's own error is
        // preferred over the generic text.
        if (!resolved.Success || snapshot is null)
        {
            throw new InvalidOperationException(resolved.Error ?? "The path does not resolve inside a workspace root.");
        }

        // The agent's raw path is replaced by the resolved path and the locator; these, not the
        // raw input, are what the executor gets and what is hashed.
        var executorParameters = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [PathLocatorKey] = snapshot.LocatorPath,
            ["path"] = snapshot.ResolvedPath,
        };
        if (action == ToolAction.WriteText)
        {
            // Only a missing or null content is refused; an empty string is a valid write and is
            // hashed like any other content.
            if (!parameters.TryGetValue("content", out var content) || content is null)
            {
                throw new InvalidOperationException("Write content is required.");
            }
            executorParameters["content"] = content;
        }

        // Only ReadText, WriteText and List reach here, so the default arm in MapAction stands for
        // List.
        var capabilityAction = MapAction(action);
        // Path authorities are every workspace root as a resolution root plus the target snapshot;
        // a file action carries no domain authority, and the snapshot's fingerprint goes into the
        // hash.
        return new CanonicalToolAction(
            CapabilityToolCategory.Filesystem,
            capabilityAction,
            executorParameters,
            ComputeActionHash(ToolCategory.Filesystem, action, executorParameters, snapshot.Fingerprint),
            [.. ResolutionRoots(authority), Authority(CapabilityPathPurpose.OperationTarget, snapshot)],
            [],
            new FilesystemCapabilityRestrictionV1(MapIntent(intent)),
            ResolvedPath: snapshot.ResolvedPath);
    }

    private static CanonicalToolAction HttpFetch(IReadOnlyDictionary<string, string> parameters, ExecutionAuthoritySnapshot authority)
    {
        if (!parameters.TryGetValue("url", out var url) || string.IsNullOrWhiteSpace(url))
        {
            throw new InvalidOperationException("A URL is required.");
        }

        var canonicalUrl = UrlCanonicalizer.Canonicalize(url, authority.AllowedDomains);
        // The hash is taken over the canonical URL, while the executor parameters keep the URL as
        // the agent sent it; both pin the method to GET.
        var canonical = new Dictionary<string, string>(StringComparer.Ordinal) { ["url"] = canonicalUrl, ["method"] = "GET" };
        // The only domain authority is the canonical URL's IdnHost, the host in its ASCII
        // (punycode) form; the restriction allows GET and denies redirects.
        return new CanonicalToolAction(
            CapabilityToolCategory.Network,
            CapabilityToolAction.HttpFetch,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["url"] = url, ["method"] = "GET" },
            ComputeActionHash(ToolCategory.Network, ToolAction.HttpFetch, canonical),
            [],
            [new CapabilityDomainAuthorityV1(new Uri(canonicalUrl).IdnHost)],
            new NetworkCapabilityRestrictionV1(CapabilityHttpMethod.Get, CapabilityRedirectPolicy.Deny, 0));
    }

    /// <summary>
    /// An exec request carries argv (a JSON array: program and arguments), cwd and optionally
    /// timeoutSeconds. The program is pinned by path and content hash, the working directory must
    /// lie under a workspace root, and arguments may not reach outside the roots or allowed domains.
    /// </summary>
    private static CanonicalToolAction Process(IReadOnlyDictionary<string, string> parameters, ExecutionAuthoritySnapshot authority)
    {
        var rootPaths = authority.WorkspaceRootPaths;
        // ArgvNormalizer parses argv and cwd from the raw parameters against the root paths; the
        // cwd is then resolved as an existing directory under the workspace roots.
        var requested = ArgvNormalizer.NormalizeRequest(parameters, rootPaths);
        using var cwd = RealPathResolver.ResolveConstrained(requested.Cwd, authority.WorkspaceRoots, PathOperationIntent.ExistingDirectoryCwd, acquireLease: false);
        if (!cwd.Success || cwd.Snapshot is null)
        {
            throw new InvalidOperationException(cwd.Error ?? "The working directory does not resolve inside a workspace root.");
        }

        // The program is resolved with its own directory as the only root, so it must exist as a
        // file but need not lie under a workspace root.
        using var binary = RealPathResolver.ResolveConstrained(
            requested.ProgramPath,
            [new PathRootConstraint(Path.GetDirectoryName(requested.ProgramPath)!)],
            PathOperationIntent.ExistingFileRead,
            acquireLease: false);
        if (!binary.Success || binary.Snapshot is null)
        {
            throw new InvalidOperationException(binary.Error ?? "The program does not resolve.");
        }

        // The normalized timeout string feeds both the parameters and the restriction, where it is
        // parsed as an integer and multiplied by 1000, so 30 becomes 30000 milliseconds.
        var timeoutSeconds = ArgvNormalizer.NormalizeTimeout(parameters.GetValueOrDefault(ArgvNormalizer.TimeoutSecondsKey));
        var executorParameters = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [ArgvNormalizer.ProgramKey] = requested.ProgramPath,
            [ArgvNormalizer.ArgsKey] = JsonSerializer.Serialize(requested.Args),
            [ArgvNormalizer.CwdKey] = cwd.Snapshot.ResolvedPath,
            [ArgvNormalizer.CwdLocatorKey] = cwd.Snapshot.LocatorPath,
            [ArgvNormalizer.TimeoutSecondsKey] = timeoutSeconds,
        };
        // NormalizeCanonical re-derives the argv from these executor parameters, and only then is
        // the program hash added to them, so the hash entry is not an input to that step.
        var normalized = ArgvNormalizer.NormalizeCanonical(executorParameters, rootPaths);
        executorParameters[ArgvNormalizer.ProgramHashKey] = normalized.ProgramHash;
        // Copying the canonical parameters and then setting timeout, cwd and cwd locator
        // overwrites any values those keys already held.
        var canonical = new Dictionary<string, string>(normalized.CanonicalParameters, StringComparer.Ordinal)
        {
            [ArgvNormalizer.TimeoutSecondsKey] = timeoutSeconds,
            [ArgvNormalizer.CwdLocatorKey] = cwd.Snapshot.LocatorPath,
            [ArgvNormalizer.CwdKey] = cwd.Snapshot.ResolvedPath,
        };
        // Argument paths are judged relative to the cwd locator; any reach outside the roots or
        // allowed domains aborts, and the analysis's fingerprint is folded into the action hash.
        var analysis = ArgvNormalizer.CollectOutOfScopeAccessesConstrained(normalized.Args, cwd.Snapshot.LocatorPath, authority.WorkspaceRoots, authority.AllowedDomains);
        if (analysis.HasOutOfScope)
        {
            throw new InvalidOperationException("The arguments reach outside the workspace roots or allowed domains.");
        }

        // The restriction pins argument count, the program hash as bytes, an argv digest, the
        // timeout in milliseconds and a per-stream output cap; ProgramPath and Args come from the
        // normalized form.
        return new CanonicalToolAction(
            CapabilityToolCategory.Process,
            CapabilityToolAction.Execute,
            executorParameters,
            ComputeActionHash(ToolCategory.Process, ToolAction.Execute, canonical, analysis.ResolutionFingerprint),
            [.. ResolutionRoots(authority), Authority(CapabilityPathPurpose.Executable, binary.Snapshot), Authority(CapabilityPathPurpose.WorkingDirectory, cwd.Snapshot)],
            [],
            new ProcessCapabilityRestrictionV1(
                CapabilityProcessEnvironmentProfile.SanitizedProcessV1,
                normalized.Args.Count,
                Convert.FromHexString(normalized.ProgramHash),
                CapabilityRestrictionDigest.ComputeArgvDigestV1(normalized.Args),
                int.Parse(timeoutSeconds, CultureInfo.InvariantCulture) * 1000,
                CapabilityEnvelopeConstants.ProcessOutputBytesPerStream),
            ProgramPath: normalized.ProgramPath,
            Args: normalized.Args);
    }

    /// <summary>
    /// One resolution-root authority per workspace root, carrying the fingerprint that root is
    /// expected to have.
    /// </summary>
    private static IEnumerable<CapabilityPathAuthorityV1> ResolutionRoots(ExecutionAuthoritySnapshot authority) =>
        authority.WorkspaceRoots.Select(root => CapabilityPathAuthorityV1.CreateResolutionRoot(root.Path, root.ExpectedFingerprint));

    /// <summary>
    /// Copies a resolution snapshot into a path authority, mapping intent and entry kind into the
    /// capability enums.
    /// </summary>
    private static CapabilityPathAuthorityV1 Authority(CapabilityPathPurpose purpose, PathResolutionSnapshot snapshot) =>
        CapabilityPathAuthorityV1.CreateSnapshot(purpose, MapIntent(snapshot.Intent), snapshot.TargetExists,
            MapEntryKind(snapshot.TargetKind), snapshot.LocatorPath, snapshot.ResolvedPath, snapshot.Fingerprint,
            snapshot.ResolvedRoot, snapshot.NearestExistingAncestor, snapshot.NearestExistingAncestorFingerprint);

    private static CapabilityToolAction MapAction(ToolAction action) => action switch
    {
        ToolAction.ReadText => CapabilityToolAction.ReadText,
        ToolAction.WriteText => CapabilityToolAction.WriteText,
        _ => CapabilityToolAction.List,
    };

    /// <summary>
    /// Intents not listed fall back to DirectoryRoot.
    /// </summary>
    private static CapabilityPathIntent MapIntent(PathOperationIntent intent) => intent switch
    {
        PathOperationIntent.ExistingFileRead => CapabilityPathIntent.ExistingFileRead,
        PathOperationIntent.CreateOrReplaceFile => CapabilityPathIntent.CreateOrReplaceFile,
        PathOperationIntent.ExistingDirectoryList => CapabilityPathIntent.ExistingDirectoryList,
        PathOperationIntent.ExistingDirectoryCwd => CapabilityPathIntent.ExistingDirectoryCwd,
        _ => CapabilityPathIntent.DirectoryRoot,
    };

    /// <summary>
    /// Entry kinds not listed become Other.
    /// </summary>
    private static CapabilityPathEntryKind MapEntryKind(ResolvedEntryKind kind) => kind switch
    {
        ResolvedEntryKind.Missing => CapabilityPathEntryKind.Missing,
        ResolvedEntryKind.RegularFile => CapabilityPathEntryKind.RegularFile,
        ResolvedEntryKind.Directory => CapabilityPathEntryKind.Directory,
        ResolvedEntryKind.SymbolicLink => CapabilityPathEntryKind.SymbolicLink,
        _ => CapabilityPathEntryKind.Other,
    };
}
