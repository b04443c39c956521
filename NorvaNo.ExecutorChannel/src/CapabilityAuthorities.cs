/*
 * Immutable, self-validating value types describe what a capability may touch: path facts, one
 * canonical domain host, and per-tool limits for filesystem, network and process use. Each
 * constructor checks its inputs and throws on the first rule broken, so a created instance always
 * satisfies its rules. The path type's private constructor runs Validate, and its factories,
 * decoder entry point and Clone all go through it. Clone on each type rebuilds through the
 * constructor, so a copy is checked again. CompareCanonical gives path facts a total order, field
 * by field.
 */
using System;
using System.Linq;
using System.Text;

namespace NorvaNo.ExecutorChannel;

/// <summary>
/// Holds one path authority record. Empty strings mean an absent optional fact, and Validate
/// enforces which facts each purpose must or must not carry.
/// </summary>
public sealed class CapabilityPathAuthorityV1 {
    /// <summary>
    /// Writes no byte order mark and throws on invalid text, so GetByteCount in ValidateText can
    /// reject unpaired surrogates as well as measure the size.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    private CapabilityPathAuthorityV1(
        ushort formatVersion,
        CapabilityPathPurpose purpose,
        CapabilityPathIntent intent,
        bool targetExists,
        CapabilityPathEntryKind targetKind,
        string locator,
        string resolvedPath,
        string resolvedRoot,
        string nearestExistingAncestor,
        string nearestExistingAncestorFingerprint,
        string fingerprint) {
        FormatVersion = formatVersion;
        Purpose = purpose;
        Intent = intent;
        TargetExists = targetExists;
        TargetKind = targetKind;
        Locator = locator;
        ResolvedPath = resolvedPath;
        ResolvedRoot = resolvedRoot;
        NearestExistingAncestor = nearestExistingAncestor;
        NearestExistingAncestorFingerprint = nearestExistingAncestorFingerprint;
        Fingerprint = fingerprint;
        Validate();
    }

    public ushort FormatVersion { get; }
    public CapabilityPathPurpose Purpose { get; }
    public CapabilityPathIntent Intent { get; }
    public bool TargetExists { get; }
    public CapabilityPathEntryKind TargetKind { get; }
    public string Locator { get; }
    public string ResolvedPath { get; }
    public string ResolvedRoot { get; }
    public string NearestExistingAncestor { get; }
    public string NearestExistingAncestorFingerprint { get; }
    public string Fingerprint { get; }

    /// <summary>
    /// A resolution root carries only the locator and an optional expected fingerprint. The other
    /// fields are fixed to values that the ResolutionRoot branch of Validate requires: exists,
    /// Directory, DirectoryRoot, and empty resolved and ancestor facts.
    /// </summary>
    public static CapabilityPathAuthorityV1 CreateResolutionRoot(
        string locator,
        string? expectedFingerprint = null,
        ushort formatVersion = 1) => new(
        formatVersion, CapabilityPathPurpose.ResolutionRoot,
        CapabilityPathIntent.DirectoryRoot, true, CapabilityPathEntryKind.Directory,
        locator, string.Empty, string.Empty, string.Empty,
        string.Empty, expectedFingerprint ?? string.Empty);

    /// <summary>
    /// Omitted optional facts become empty strings, which Validate treats as absent. The ancestor
    /// path and its fingerprint must be given together or both left out.
    /// </summary>
    public static CapabilityPathAuthorityV1 CreateSnapshot(
        CapabilityPathPurpose purpose,
        CapabilityPathIntent intent,
        bool targetExists,
        CapabilityPathEntryKind targetKind,
        string locator,
        string resolvedPath,
        string fingerprint,
        string? resolvedRoot = null,
        string? nearestExistingAncestor = null,
        string? nearestExistingAncestorFingerprint = null,
        ushort formatVersion = 1) => new(
        formatVersion, purpose, intent, targetExists, targetKind, locator, resolvedPath,
        resolvedRoot ?? string.Empty, nearestExistingAncestor ?? string.Empty,
        nearestExistingAncestorFingerprint ?? string.Empty, fingerprint);

    /// <summary>
    /// All strings are taken as they are. A null reaches ValidateText and throws
    /// ArgumentNullException, so a caller decoding data must map absent fields to empty strings
    /// first.
    /// </summary>
    internal static CapabilityPathAuthorityV1 CreateDecoded(
        ushort formatVersion,
        CapabilityPathPurpose purpose,
        CapabilityPathIntent intent,
        bool targetExists,
        CapabilityPathEntryKind targetKind,
        string locator,
        string resolvedPath,
        string resolvedRoot,
        string nearestExistingAncestor,
        string nearestExistingAncestorFingerprint,
        string fingerprint) => new(
        formatVersion, purpose, intent, targetExists, targetKind, locator,
        resolvedPath, resolvedRoot, nearestExistingAncestor,
        nearestExistingAncestorFingerprint, fingerprint);

    /// <summary>
    /// Goes through the private constructor, so the copy is validated again rather than copied
    /// field by field.
    /// </summary>
    internal CapabilityPathAuthorityV1 Clone() => new(
        FormatVersion, Purpose, Intent, TargetExists, TargetKind,
        Locator, ResolvedPath, ResolvedRoot, NearestExistingAncestor,
        NearestExistingAncestorFingerprint, Fingerprint);

    /// <summary>
    /// Compares Purpose first, then the format version and the remaining fields in declaration
    /// order. Enums compare by their byte value and strings ordinally, so the order does not depend
    /// on culture. Two records compare as 0 only when every field matches.
    /// </summary>
    internal static int CompareCanonical(
        CapabilityPathAuthorityV1 left,
        CapabilityPathAuthorityV1 right) {
        var result = ((byte)left.Purpose).CompareTo((byte)right.Purpose);
        if (result != 0) return result;
        result = left.FormatVersion.CompareTo(right.FormatVersion);
        if (result != 0) return result;
        result = ((byte)left.Intent).CompareTo((byte)right.Intent);
        if (result != 0) return result;
        // Bool ordering puts false before true, so a missing target sorts ahead of an existing one
        // when all earlier fields match.
        result = left.TargetExists.CompareTo(right.TargetExists);
        if (result != 0) return result;
        result = ((byte)left.TargetKind).CompareTo((byte)right.TargetKind);
        if (result != 0) return result;
        result = StringComparer.Ordinal.Compare(left.Locator, right.Locator);
        if (result != 0) return result;
        result = StringComparer.Ordinal.Compare(left.ResolvedPath, right.ResolvedPath);
        if (result != 0) return result;
        result = StringComparer.Ordinal.Compare(left.ResolvedRoot, right.ResolvedRoot);
        if (result != 0) return result;
        result = StringComparer.Ordinal.Compare(left.NearestExistingAncestor, right.NearestExistingAncestor);
        if (result != 0) return result;
        result = StringComparer.Ordinal.Compare(
            left.NearestExistingAncestorFingerprint,
            right.NearestExistingAncestorFingerprint);
        if (result != 0) return result;
        return StringComparer.Ordinal.Compare(left.Fingerprint, right.Fingerprint);
    }

    /// <summary>
    /// Checks run cheapest first: version, enum ranges, existence against kind, text limits, then
    /// the rules for each purpose. Only format version 1 is accepted.
    /// </summary>
    private void Validate() {
        if (FormatVersion != 1)
            throw new ArgumentOutOfRangeException(nameof(FormatVersion));
        if (!Enum.IsDefined(Purpose))
            throw new ArgumentOutOfRangeException(nameof(Purpose));
        if (!Enum.IsDefined(Intent))
            throw new ArgumentOutOfRangeException(nameof(Intent));
        if (!Enum.IsDefined(TargetKind))
            throw new ArgumentOutOfRangeException(nameof(TargetKind));
        // TargetExists must be the opposite of a Missing kind. For example, exists=true with
        // Missing throws, and exists=false with RegularFile also throws.
        if (TargetExists == (TargetKind == CapabilityPathEntryKind.Missing))
            throw new ArgumentException("Path existence and entry kind disagree.");
        ValidateText(Locator, CapabilityEnvelopeConstants.MaximumPathLocatorBytes,
            allowEmpty: false, nameof(Locator));
        ValidateText(ResolvedPath, CapabilityEnvelopeConstants.MaximumResolvedPathBytes,
            allowEmpty: true, nameof(ResolvedPath));
        ValidateText(ResolvedRoot, CapabilityEnvelopeConstants.MaximumResolvedPathBytes,
            allowEmpty: true, nameof(ResolvedRoot));
        ValidateText(NearestExistingAncestor,
            CapabilityEnvelopeConstants.MaximumResolvedPathBytes,
            allowEmpty: true, nameof(NearestExistingAncestor));
        ValidateText(NearestExistingAncestorFingerprint,
            CapabilityEnvelopeConstants.MaximumFingerprintBytes,
            allowEmpty: true, nameof(NearestExistingAncestorFingerprint));
        ValidateText(Fingerprint,
            CapabilityEnvelopeConstants.MaximumFingerprintBytes,
            allowEmpty: true, nameof(Fingerprint));
        // These two flags are reused below, where a resolution root must carry neither.
        var hasNearestPath = NearestExistingAncestor.Length != 0;
        var hasNearestFingerprint = NearestExistingAncestorFingerprint.Length != 0;
        if (hasNearestPath != hasNearestFingerprint)
            throw new ArgumentException("Nearest-ancestor path and fingerprint must be present together.");

        // A resolution root returns early, so it is exempt from the resolved path and fingerprint
        // requirement below.
        if (Purpose == CapabilityPathPurpose.ResolutionRoot) {
            if (Intent != CapabilityPathIntent.DirectoryRoot || !TargetExists ||
                TargetKind != CapabilityPathEntryKind.Directory ||
                ResolvedPath.Length != 0 || ResolvedRoot.Length != 0 || hasNearestPath)
                throw new ArgumentException("A resolution root may carry only locator and optional expected fingerprint facts.");
            return;
        }
        // Every other purpose needs both a resolved path and a fingerprint. The resolved root and
        // nearest ancestor stay optional.
        if (ResolvedPath.Length == 0 || Fingerprint.Length == 0)
            throw new ArgumentException("A resolved path authority requires resolved path and fingerprint facts.");
        switch (Purpose) {
            case CapabilityPathPurpose.Executable:
                if (!TargetExists || TargetKind != CapabilityPathEntryKind.RegularFile ||
                    Intent != CapabilityPathIntent.ExistingFileRead)
                    throw new ArgumentException("Executable authority must identify an existing regular file.");
                break;
            case CapabilityPathPurpose.WorkingDirectory:
                if (!TargetExists || TargetKind != CapabilityPathEntryKind.Directory ||
                    Intent != CapabilityPathIntent.ExistingDirectoryCwd)
                    throw new ArgumentException("Working-directory authority must identify an existing directory.");
                break;
            case CapabilityPathPurpose.ManagedNodeBinDirectory:
                if (!TargetExists || TargetKind != CapabilityPathEntryKind.Directory ||
                    Intent != CapabilityPathIntent.DirectoryRoot)
                    throw new ArgumentException("Managed-Node authority must identify an existing directory root.");
                break;
            // Operation targets and argument paths accept any intent and kind that passed the
            // shared checks, including a missing target.
            case CapabilityPathPurpose.OperationTarget:
            case CapabilityPathPurpose.ArgumentPath:
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(Purpose));
        }
    }

    /// <summary>
    /// Checks in this order: null, empty when not allowed, control characters, then the size in
    /// UTF-8 bytes rather than chars. For example, "é" is one char but two bytes.
    /// </summary>
    private static void ValidateText(
        string value, int maximumBytes, bool allowEmpty, string parameterName) {
        ArgumentNullException.ThrowIfNull(value, parameterName);
        if (!allowEmpty && value.Length == 0)
            throw new ArgumentException("A path authority text value is required.", parameterName);
        // Rejects any character that char.IsControl reports, such as tab or newline.
        if (value.Any(static character => character == '\0' || char.IsControl(character)))
            throw new ArgumentException("Path authority text cannot contain control characters.", parameterName);
        // GetByteCount on the strict encoder throws EncoderFallbackException for unpaired
        // surrogates, and that is rethrown as ArgumentException.
        try {
            if (StrictUtf8.GetByteCount(value) > maximumBytes)
                throw new ArgumentException("Path authority text exceeds its byte limit.", parameterName);
        }
        catch (EncoderFallbackException) {
            throw new ArgumentException("Path authority text must be valid UTF-8.", parameterName);
        }
    }
}

/// <summary>
/// Holds one host that has already passed IsCanonicalHost.
/// </summary>
public sealed class CapabilityDomainAuthorityV1 {
    public CapabilityDomainAuthorityV1(string host) {
        ArgumentNullException.ThrowIfNull(host);
        if (!IsCanonicalHost(host))
            throw new ArgumentException("A domain authority must be one canonical lowercase ASCII host.",
                nameof(host));
        Host = host;
    }

    public string Host { get; }

    internal CapabilityDomainAuthorityV1 Clone() => new(Host);

    /// <summary>
    /// Accepts either an IP literal in the exact form IPAddress prints, or a DNS name made of
    /// labels. Wildcards, a trailing dot, empty labels and non-ASCII or uppercase characters are
    /// rejected before parsing.
    /// </summary>
    internal static bool IsCanonicalHost(string host) {
        // This length check runs before the ASCII check. Any host that passes both has exactly as
        // many bytes as chars.
        if (host.Length is 0 or > CapabilityEnvelopeConstants.MaximumDomainBytes)
            return false;
        if (host.Any(static character => character > 127 || char.IsUpper(character) || char.IsControl(character)))
            return false;
        if (host.Contains('*') || host.EndsWith('.') || host.Contains("..", StringComparison.Ordinal))
            return false;
        if (System.Net.IPAddress.TryParse(host, out var address))
            return string.Equals(address.ToString(), host, StringComparison.Ordinal);

        // Empty labels can only come from a leading dot here, since ".." and a trailing dot were
        // refused above. Each label must be 1 to 63 ASCII letters, digits or hyphens, and must not
        // start or end with a hyphen.
        foreach (var label in host.Split('.')) {
            if (label.Length is 0 or > 63 || label[0] == '-' || label[^1] == '-' ||
                label.Any(static character => !char.IsAsciiLetterOrDigit(character) && character != '-'))
                return false;
        }
        return true;
    }
}

/// <summary>
/// Base type for per-tool limits. Kind tells which subclass an instance is, and Clone must return
/// an independent copy of the same kind.
/// </summary>
public abstract class CapabilityToolRestrictionV1 {
    public abstract CapabilityRestrictionKind Kind { get; }
    internal abstract CapabilityToolRestrictionV1 Clone();
}

public sealed class FilesystemCapabilityRestrictionV1 : CapabilityToolRestrictionV1 {
    public FilesystemCapabilityRestrictionV1(CapabilityPathIntent operationIntent) {
        // Only the read, list and create-or-replace intents are accepted. Working-directory and
        // root intents are refused for a filesystem tool.
        if (operationIntent is not (CapabilityPathIntent.ExistingFileRead or
            CapabilityPathIntent.ExistingDirectoryList or CapabilityPathIntent.CreateOrReplaceFile))
            throw new ArgumentOutOfRangeException(nameof(operationIntent));
        OperationIntent = operationIntent;
    }

    public override CapabilityRestrictionKind Kind => CapabilityRestrictionKind.Filesystem;
    public CapabilityPathIntent OperationIntent { get; }

    internal override CapabilityToolRestrictionV1 Clone() => new FilesystemCapabilityRestrictionV1(OperationIntent);
}

/// <summary>
/// Limits one HTTP method and its redirect behavior.
/// </summary>
public sealed class NetworkCapabilityRestrictionV1 : CapabilityToolRestrictionV1 {
    public NetworkCapabilityRestrictionV1(
        CapabilityHttpMethod method,
        CapabilityRedirectPolicy redirectPolicy,
        int maximumRedirects) {
        if (!Enum.IsDefined(method)) throw new ArgumentOutOfRangeException(nameof(method));
        if (!Enum.IsDefined(redirectPolicy)) throw new ArgumentOutOfRangeException(nameof(redirectPolicy));
        // The range check runs before the policy check, so a negative or oversized count fails as
        // out of range whatever the policy is.
        if (maximumRedirects is < 0 or > CapabilityEnvelopeConstants.MaximumRedirects)
            throw new ArgumentOutOfRangeException(nameof(maximumRedirects));
        // Deny and a zero limit must go together. Deny with 3 throws, and any other policy with 0
        // also throws.
        if ((redirectPolicy == CapabilityRedirectPolicy.Deny) != (maximumRedirects == 0))
            throw new ArgumentException("A denied redirect policy must have a zero redirect limit.");
        Method = method;
        RedirectPolicy = redirectPolicy;
        MaximumRedirects = maximumRedirects;
    }

    public override CapabilityRestrictionKind Kind => CapabilityRestrictionKind.Network;
    public CapabilityHttpMethod Method { get; }
    public CapabilityRedirectPolicy RedirectPolicy { get; }
    public int MaximumRedirects { get; }

    internal override CapabilityToolRestrictionV1 Clone() => new NetworkCapabilityRestrictionV1(
        Method, RedirectPolicy, MaximumRedirects);
}

/// <summary>
/// Limits one process launch: its environment profile, argument count, binary and argv digests,
/// timeout and output cap.
/// </summary>
public sealed class ProcessCapabilityRestrictionV1 : CapabilityToolRestrictionV1 {
    /// <summary>
    /// These arrays are private copies of the caller's spans, so changing the caller's buffers
    /// later has no effect. The getters only expose them as read-only spans.
    /// </summary>
    private readonly byte[] _binarySha256;
    private readonly byte[] _argvDigest;

    public ProcessCapabilityRestrictionV1(
        CapabilityProcessEnvironmentProfile environmentProfile,
        int argvCount,
        ReadOnlySpan<byte> binarySha256,
        ReadOnlySpan<byte> argvDigest,
        int timeoutMilliseconds,
        int maximumOutputBytes) {
        if (!Enum.IsDefined(environmentProfile))
            throw new ArgumentOutOfRangeException(nameof(environmentProfile));
        // Zero arguments are allowed. The upper bound is shared envelope configuration.
        if (argvCount is < 0 or > CapabilityEnvelopeConstants.MaximumArgvCount)
            throw new ArgumentOutOfRangeException(nameof(argvCount));
        if (binarySha256.Length != CapabilityEnvelopeConstants.BinaryHashSize)
            throw new ArgumentException("A process binary hash must be 32 bytes.", nameof(binarySha256));
        if (argvDigest.Length != CapabilityEnvelopeConstants.ArgvDigestSize)
            throw new ArgumentException("An argv digest must be 32 bytes.", nameof(argvDigest));
        // The timeout must be from 1 to 600000 milliseconds inclusive, that is at most ten
        // minutes.
        if (timeoutMilliseconds is <= 0 or > 600_000)
            throw new ArgumentOutOfRangeException(nameof(timeoutMilliseconds));
        // Only exactly 1,048,576 bytes (1 MiB) is accepted, so any other cap throws even if it is
        // smaller.
        if (maximumOutputBytes != 1_048_576)
            throw new ArgumentOutOfRangeException(nameof(maximumOutputBytes));
        EnvironmentProfile = environmentProfile;
        ArgvCount = argvCount;
        _binarySha256 = binarySha256.ToArray();
        _argvDigest = argvDigest.ToArray();
        TimeoutMilliseconds = timeoutMilliseconds;
        MaximumOutputBytes = maximumOutputBytes;
    }

    public override CapabilityRestrictionKind Kind => CapabilityRestrictionKind.Process;
    public CapabilityProcessEnvironmentProfile EnvironmentProfile { get; }
    public int ArgvCount { get; }
    public ReadOnlySpan<byte> BinarySha256 => _binarySha256;
    public ReadOnlySpan<byte> ArgvDigest => _argvDigest;
    public int TimeoutMilliseconds { get; }
    public int MaximumOutputBytes { get; }

    /// <summary>
    /// The arrays convert to spans and the constructor copies them again, so the clone shares no
    /// buffers with the original.
    /// </summary>
    internal override CapabilityToolRestrictionV1 Clone() => new ProcessCapabilityRestrictionV1(
        EnvironmentProfile, ArgvCount, _binarySha256, _argvDigest,
        TimeoutMilliseconds, MaximumOutputBytes);
}
