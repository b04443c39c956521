/*
 * Defines the claim set that a gateway issues to an executor, a clock check for those claims, a
 * SHA-256 digest over normalized argv, and a per-role holder of channel keys. CapabilityClaimsV1
 * copies, clones and sorts its inputs, then checks that tool, action, restriction and authorities
 * fit together; it never looks at time. Lifetime and clock checks run separately in
 * CapabilityTimeValidator against a time the caller supplies. ChannelBootstrapDocument takes its
 * own copies of 32-byte keys, requires exactly the set for its role, and zeros and disposes them
 * on Dispose.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace NorvaNo.ExecutorChannel;

/// <summary>
/// Immutable once built: every span is copied to a private array, and each authority and the
/// restriction are replaced by clones. Path and domain lists are sorted into canonical order, so
/// input order does not change the result. Any shape that does not pass the checks throws
/// ArgumentException or ArgumentOutOfRangeException, so no instance is left half-built.
/// </summary>
public sealed class CapabilityClaimsV1
{
    private readonly byte[] _epoch;
    private readonly byte[] _capabilityId;
    private readonly byte[] _canonicalActionHash;
    private readonly CapabilityPathAuthorityV1[] _pathAuthorities;
    private readonly CapabilityDomainAuthorityV1[] _domainAuthorities;
    private readonly IReadOnlyList<CapabilityPathAuthorityV1> _pathAuthorityView;
    private readonly IReadOnlyList<CapabilityDomainAuthorityV1> _domainAuthorityView;

    public CapabilityClaimsV1(
        ReadOnlySpan<byte> epoch,
        ReadOnlySpan<byte> capabilityId,
        string correlationId,
        long issuedAtUnixMilliseconds,
        long expiresAtUnixMilliseconds,
        CapabilityToolCategory tool,
        CapabilityToolAction action,
        ReadOnlySpan<byte> canonicalActionHash,
        CapabilityAuthorizationBasis authorizationBasis,
        int hostTrustScore,
        IEnumerable<CapabilityPathAuthorityV1> pathAuthorities,
        IEnumerable<CapabilityDomainAuthorityV1> domainAuthorities,
        CapabilityToolRestrictionV1 restriction)
    {
        // Fixed sizes: a 16-byte epoch, a 32-byte id and a 32-byte action hash. Any other length
        // throws, including an empty span.
        if (epoch.Length != 16) throw new ArgumentException("A capability epoch must be 16 bytes.", nameof(epoch));
        if (capabilityId.Length != 32) throw new ArgumentException("A capability id must be 32 bytes.", nameof(capabilityId));
        if (canonicalActionHash.Length != 32) throw new ArgumentException("A canonical action hash must be 32 bytes.", nameof(canonicalActionHash));
        ValidateCorrelationId(correlationId);
        if (!Enum.IsDefined(tool)) throw new ArgumentOutOfRangeException(nameof(tool));
        if (!Enum.IsDefined(action)) throw new ArgumentOutOfRangeException(nameof(action));
        if (!Enum.IsDefined(authorizationBasis)) throw new ArgumentOutOfRangeException(nameof(authorizationBasis));
        // Inclusive range: 0 and 100 are accepted, while -1 and 101 throw.
        if (hostTrustScore < 0 || hostTrustScore > 100) throw new ArgumentOutOfRangeException(nameof(hostTrustScore));
        ArgumentNullException.ThrowIfNull(restriction);

        // ToArray copies the caller's bytes, so later writes to the source buffer cannot change
        // the claims. The span properties expose these private arrays read-only.
        _epoch = epoch.ToArray();
        _capabilityId = capabilityId.ToArray();
        CorrelationId = correlationId;
        IssuedAtUnixMilliseconds = issuedAtUnixMilliseconds;
        ExpiresAtUnixMilliseconds = expiresAtUnixMilliseconds;
        Tool = tool;
        Action = action;
        _canonicalActionHash = canonicalActionHash.ToArray();
        AuthorizationBasis = authorizationBasis;
        HostTrustScore = hostTrustScore;
        // A null sequence counts as empty, but a null element throws. The 32-item limit is checked
        // only after the whole sequence has been enumerated and cloned.
        _pathAuthorities = (pathAuthorities ?? Array.Empty<CapabilityPathAuthorityV1>())
            .Select(authority => authority?.Clone() ?? throw new ArgumentException("A path authority cannot be null."))
            .ToArray();
        if (_pathAuthorities.Length > 32) throw new ArgumentException("Too many path authorities.", nameof(pathAuthorities));
        // Sorting before the duplicate check gives every accepted instance the same order for the
        // same set of authorities. Null entries cannot reach the comparer because they were
        // rejected above.
        Array.Sort(_pathAuthorities, PathAuthorityComparer.Instance);
        RejectDuplicatePaths(_pathAuthorities);
        // AsReadOnly wraps the private array, so callers can read the sorted authorities but
        // cannot replace entries.
        _pathAuthorityView = Array.AsReadOnly(_pathAuthorities);
        _domainAuthorities = (domainAuthorities ?? Array.Empty<CapabilityDomainAuthorityV1>())
            .Select(authority => authority?.Clone() ?? throw new ArgumentException("A domain authority cannot be null."))
            .ToArray();
        if (_domainAuthorities.Length > 32) throw new ArgumentException("Too many domain authorities.", nameof(domainAuthorities));
        // Ordinal host ordering places equal hosts next to each other, which the adjacent-pair
        // scan in RejectDuplicateDomains relies on.
        Array.Sort(_domainAuthorities, Comparer<CapabilityDomainAuthorityV1>.Create((left, right) => StringComparer.Ordinal.Compare(left.Host, right.Host)));
        RejectDuplicateDomains(_domainAuthorities);
        _domainAuthorityView = Array.AsReadOnly(_domainAuthorities);
        Restriction = restriction.Clone();
        // Runs last because it reads Tool, Action, Restriction and both sorted arrays, all of
        // which must already be assigned.
        ValidateToolRestrictionAndAuthority();
    }

    /// <summary>
    /// Version, algorithm, issuer, audience and one-shot use are constants of this claim version,
    /// not constructor inputs.
    /// </summary>
    public ushort Version => 1;
    public CapabilityEnvelopeAlgorithm Algorithm => CapabilityEnvelopeAlgorithm.HmacSha256;
    public ChannelRole Issuer => ChannelRole.Gateway;
    public ChannelRole Audience => ChannelRole.Executor;
    public bool OneShot => true;
    public ReadOnlySpan<byte> Epoch => _epoch;
    public ReadOnlySpan<byte> CapabilityId => _capabilityId;
    public string CorrelationId { get; }
    public long IssuedAtUnixMilliseconds { get; }
    public long ExpiresAtUnixMilliseconds { get; }
    public CapabilityToolCategory Tool { get; }
    public CapabilityToolAction Action { get; }
    public ReadOnlySpan<byte> CanonicalActionHash => _canonicalActionHash;
    public CapabilityAuthorizationBasis AuthorizationBasis { get; }
    public int HostTrustScore { get; }
    public IReadOnlyList<CapabilityPathAuthorityV1> PathAuthorities => _pathAuthorityView;
    public IReadOnlyList<CapabilityDomainAuthorityV1> DomainAuthorities => _domainAuthorityView;
    public CapabilityToolRestrictionV1 Restriction { get; }
    public string CapabilityIdBase64Url => Base64Url.Encode(_capabilityId);

    /// <summary>
    /// Emits no byte-order mark and throws on unpaired surrogates instead of replacing them.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    private static void ValidateCorrelationId(string correlationId)
    {
        ArgumentNullException.ThrowIfNull(correlationId);
        // Allowed characters are ASCII letters, digits, '-', '.', '_' and ':'. For example
        // "req-42:a" passes, while "req 42" fails on the space and an empty string fails on
        // length.
        if (correlationId.Length == 0 || correlationId.Length > 128 ||
            correlationId.Any(character => character > 127 || (!char.IsAsciiLetterOrDigit(character) && character is not '-' and not '.' and not '_' and not ':')))
        {
            throw new ArgumentException("A correlation id must contain 1-128 ASCII identifier characters.", nameof(correlationId));
        }
        if (StrictUtf8.GetByteCount(correlationId) > 128) throw new ArgumentException("A correlation id exceeds its byte limit.", nameof(correlationId));
    }

    /// <summary>
    /// Orders null before non-null and treats the same reference as equal. Everything else is left
    /// to CapabilityPathAuthorityV1.CompareCanonical.
    /// </summary>
    private sealed class PathAuthorityComparer : IComparer<CapabilityPathAuthorityV1>
    {
        public static readonly PathAuthorityComparer Instance = new();
        public int Compare(CapabilityPathAuthorityV1? left, CapabilityPathAuthorityV1? right)
        {
            if (ReferenceEquals(left, right)) return 0;
            if (left is null) return -1;
            if (right is null) return 1;
            return CapabilityPathAuthorityV1.CompareCanonical(left, right);
        }
    }

    /// <summary>
    /// Duplicates are counted per purpose, with an ordinal, case-sensitive comparison of locators.
    /// One locator may appear once as ResolutionRoot and once as OperationTarget, but twice under
    /// the same purpose throws. "/a" and "/A" count as distinct.
    /// </summary>
    private static void RejectDuplicatePaths(CapabilityPathAuthorityV1[] paths)
    {
        Dictionary<CapabilityPathPurpose, HashSet<string>> locators = new();
        foreach (CapabilityPathAuthorityV1 path in paths)
        {
            if (!locators.TryGetValue(path.Purpose, out HashSet<string>? set))
            {
                set = new HashSet<string>(StringComparer.Ordinal);
                locators.Add(path.Purpose, set);
            }
            if (!set.Add(path.Locator)) throw new ArgumentException("Conflicting or duplicate path authorities are not canonical.");
        }
    }

    /// <summary>
    /// Only neighbouring entries are compared, which is enough only because the array was sorted by
    /// host first. Sorted [a, a, b] throws at index 1.
    /// </summary>
    private static void RejectDuplicateDomains(CapabilityDomainAuthorityV1[] domains)
    {
        for (int index = 1; index < domains.Length; index++)
        {
            if (string.Equals(domains[index - 1].Host, domains[index].Host, StringComparison.Ordinal))
            {
                throw new ArgumentException("Duplicate domain authorities are not canonical.");
            }
        }
    }

    /// <summary>
    /// Counts each path purpose once, then matches the (tool, action, restriction type) triple.
    /// Only three triples are accepted, each with its own rules for authority counts.
    /// </summary>
    private void ValidateToolRestrictionAndAuthority()
    {
        int roots = _pathAuthorities.Count(path => path.Purpose == CapabilityPathPurpose.ResolutionRoot);
        int operationTargets = _pathAuthorities.Count(path => path.Purpose == CapabilityPathPurpose.OperationTarget);
        int executables = _pathAuthorities.Count(path => path.Purpose == CapabilityPathPurpose.Executable);
        int workingDirectories = _pathAuthorities.Count(path => path.Purpose == CapabilityPathPurpose.WorkingDirectory);
        int nodeDirectories = _pathAuthorities.Count(path => path.Purpose == CapabilityPathPurpose.ManagedNodeBinDirectory);

        switch (Tool, Action, Restriction)
        {
            // Filesystem rules: at least one resolution root, exactly one operation target, no
            // domains, and no path of any other purpose.
            case (CapabilityToolCategory.Filesystem, CapabilityToolAction.ReadText or CapabilityToolAction.WriteText or CapabilityToolAction.List,
                FilesystemCapabilityRestrictionV1 filesystem):
                if (roots == 0 || operationTargets != 1 || _domainAuthorities.Length != 0 ||
                    _pathAuthorities.Any(path => path.Purpose is not (CapabilityPathPurpose.ResolutionRoot or CapabilityPathPurpose.OperationTarget)))
                {
                    throw new ArgumentException("Filesystem authority requires roots and exactly one matching operation target.");
                }
                // Each filesystem action maps to exactly one intent, which both the restriction
                // and the target must carry.
                CapabilityPathIntent expectedIntent = Action switch
                {
                    CapabilityToolAction.ReadText => CapabilityPathIntent.ExistingFileRead,
                    CapabilityToolAction.WriteText => CapabilityPathIntent.CreateOrReplaceFile,
                    CapabilityToolAction.List => CapabilityPathIntent.ExistingDirectoryList,
                    _ => throw new ArgumentOutOfRangeException(nameof(Action))
                };
                // Single cannot throw here, because the check above already guaranteed exactly one
                // operation target.
                CapabilityPathAuthorityV1 target = _pathAuthorities.Single(path => path.Purpose == CapabilityPathPurpose.OperationTarget);
                if (filesystem.OperationIntent != expectedIntent || target.Intent != expectedIntent)
                {
                    throw new ArgumentException("Filesystem action, restriction, and target intent disagree.");
                }
                // Reads and listings need an existing target of the right kind. Create-or-replace
                // does not check TargetExists and accepts a missing entry or a regular file, so an
                // existing directory is rejected.
                bool compatibleKind = expectedIntent switch
                {
                    CapabilityPathIntent.ExistingFileRead => target.TargetExists && target.TargetKind == CapabilityPathEntryKind.RegularFile,
                    CapabilityPathIntent.ExistingDirectoryList => target.TargetExists && target.TargetKind == CapabilityPathEntryKind.Directory,
                    CapabilityPathIntent.CreateOrReplaceFile => target.TargetKind is CapabilityPathEntryKind.Missing or CapabilityPathEntryKind.RegularFile,
                    _ => false
                };
                if (!compatibleKind)
                {
                    throw new ArgumentException("Filesystem operation target kind does not match its action.");
                }
                break;
            // Network fetches need at least one domain and no path authority. Only the type of the
            // restriction is checked here, not its contents.
            case (CapabilityToolCategory.Network, CapabilityToolAction.HttpFetch, NetworkCapabilityRestrictionV1):
                if (_pathAuthorities.Length != 0 || _domainAuthorities.Length == 0)
                {
                    throw new ArgumentException("Network authority requires domains and no paths.");
                }
                break;
            // Process execution needs at least one root, exactly one executable, exactly one
            // working directory, and zero or one managed Node bin directory. Operation targets and
            // other purposes are not allowed.
            case (CapabilityToolCategory.Process, CapabilityToolAction.Execute, ProcessCapabilityRestrictionV1):
                if (roots == 0 || executables != 1 || workingDirectories != 1 || nodeDirectories > 1 || operationTargets != 0 ||
                    _pathAuthorities.Any(path => path.Purpose is not (CapabilityPathPurpose.ResolutionRoot or CapabilityPathPurpose.Executable or
                        CapabilityPathPurpose.WorkingDirectory or CapabilityPathPurpose.ManagedNodeBinDirectory)))
                {
                    throw new ArgumentException("Process authority requires roots, one executable, one working directory, and at most one managed-Node directory.");
                }
                break;
            // Reached by any other triple, including a valid tool and action paired with the wrong
            // restriction type, such as Filesystem with ReadText and a
            // NetworkCapabilityRestrictionV1.
            default:
                throw new ArgumentException("Tool, action, and restriction kind do not form a supported capability.");
        }
    }
}

public static class CapabilityTimeValidator
{
    /// <summary>
    /// Checks run in a fixed order and the first failure is returned. An impossible lifetime is
    /// reported before any comparison with now.
    /// </summary>
    public static CapabilityTimeValidationStatus Validate(CapabilityClaimsV1 claims, long nowUnixMilliseconds)
    {
        ArgumentNullException.ThrowIfNull(claims);
        long issued = claims.IssuedAtUnixMilliseconds;
        long expires = claims.ExpiresAtUnixMilliseconds;
        // Lifetime must be positive and at most 60 s. With issued=1000, expires=61000 passes,
        // while 61001 or 1000 gives InvalidLifetime.
        if (expires <= issued || expires > SaturatingAdd(issued, 60_000L))
        {
            return CapabilityTimeValidationStatus.InvalidLifetime;
        }
        // Expiry is exclusive: when now equals expires, the result is already Expired.
        if (nowUnixMilliseconds >= expires) return CapabilityTimeValidationStatus.Expired;
        // Allows an issue time up to 30 s ahead of the local clock. With now=0, issued=30000
        // passes and 30001 is too far in the future.
        if (issued > SaturatingAdd(nowUnixMilliseconds, 30_000L))
        {
            return CapabilityTimeValidationStatus.IssuedTooFarInFuture;
        }
        // Even with a valid lifetime, expiry may not lie more than 60 s past now. This limits
        // claims whose issue time was skewed forward.
        if (expires > SaturatingAdd(nowUnixMilliseconds, 60_000L))
        {
            return CapabilityTimeValidationStatus.ExpiresTooFarInFuture;
        }
        return CapabilityTimeValidationStatus.Valid;
    }

    /// <summary>
    /// Repeats only the lifetime rule from Validate, with no clock, and has no null check of its
    /// own.
    /// </summary>
    internal static bool HasValidLifetime(CapabilityClaimsV1 claims)
    {
        long issued = claims.IssuedAtUnixMilliseconds;
        long expires = claims.ExpiresAtUnixMilliseconds;
        return expires > issued && expires <= SaturatingAdd(issued, 60_000L);
    }

    /// <summary>
    /// Clamps to long.MaxValue instead of wrapping. For example, issued = long.MaxValue - 10 plus
    /// 60000 yields long.MaxValue, so the comparisons stay ordered. The delta is expected to be
    /// non-negative, as every call here passes a positive constant.
    /// </summary>
    private static long SaturatingAdd(long value, long positiveDelta) =>
        value <= long.MaxValue - positiveDelta ? value + positiveDelta : long.MaxValue;
}

/// <summary>
/// The transcript is laid out big-endian: a 4-byte magic, a 2-byte version of 1, a 2-byte count,
/// then for each argument a 4-byte length followed by its UTF-8 bytes. The result is the SHA-256 of
/// that transcript. Length prefixes keep ["ab","c"] and ["a","bc"] distinct.
/// </summary>
public static class CapabilityRestrictionDigest
{
    private const uint ArgvMagic = 0x4c5a4156;

    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    public static byte[] ComputeArgvDigestV1(IReadOnlyList<string> normalizedArguments)
    {
        ArgumentNullException.ThrowIfNull(normalizedArguments);
        // At most 256 entries keeps the count well inside a ushort, so the checked cast below
        // cannot overflow.
        if (normalizedArguments.Count > 256) throw new ArgumentException("Too many normalized argv entries.", nameof(normalizedArguments));

        ArrayBufferWriter<byte> writer = new();
        try
        {
            WriteUInt32(writer, ArgvMagic);
            WriteUInt16(writer, 1);
            WriteUInt16(writer, checked((ushort)normalizedArguments.Count));
            foreach (string argument in normalizedArguments)
            {
                if (argument is null) throw new ArgumentException("A normalized argv entry cannot be null.", nameof(normalizedArguments));
                byte[] utf8;
                // Strict encoding turns a lone surrogate into EncoderFallbackException, which is
                // rethrown as ArgumentException naming the parameter.
                try { utf8 = StrictUtf8.GetBytes(argument); }
                catch (EncoderFallbackException) { throw new ArgumentException("A normalized argv entry must be valid UTF-8.", nameof(normalizedArguments)); }
                try
                {
                    // Each argument may use 4096 bytes, and the total is checked only after each
                    // write. Sixteen 4096-byte arguments reach 8 + 15×4100 = 61508 bytes and pass,
                    // then the sixteenth brings the total to 65608 and throws.
                    if (utf8.Length > 4096) throw new ArgumentException("A normalized argv entry exceeds its byte limit.", nameof(normalizedArguments));
                    WriteUInt32(writer, checked((uint)utf8.Length));
                    WriteRaw(writer, utf8);
                    if (writer.WrittenCount > 65536) throw new ArgumentException("The normalized argv transcript exceeds its byte limit.", nameof(normalizedArguments));
                }
                finally { CryptographicOperations.ZeroMemory(utf8); }
            }
            // Hashes the written bytes before the finally block clears the writer.
            return SHA256.HashData(writer.WrittenSpan);
        }
        finally { writer.Clear(); }
    }

    /// <summary>
    /// GetSpan guarantees at least the requested size, and Advance commits exactly the bytes
    /// written. Together they form the pattern the WriteUInt32 and WriteRaw helpers below also use.
    /// </summary>
    private static void WriteUInt16(IBufferWriter<byte> writer, ushort value)
    {
        BinaryPrimitives.WriteUInt16BigEndian(writer.GetSpan(2), value);
        writer.Advance(2);
    }

    private static void WriteUInt32(IBufferWriter<byte> writer, uint value)
    {
        BinaryPrimitives.WriteUInt32BigEndian(writer.GetSpan(4), value);
        writer.Advance(4);
    }

    private static void WriteRaw(IBufferWriter<byte> writer, ReadOnlySpan<byte> value)
    {
        value.CopyTo(writer.GetSpan(value.Length));
        writer.Advance(value.Length);
    }
}

/// <summary>
/// Owns private copies of its keys and of the epoch. After Dispose, the members that need them
/// throw ObjectDisposedException.
/// </summary>
public sealed class ChannelBootstrapDocument : IDisposable
{
    private byte[]? _epoch;
    private Dictionary<ChannelKeyPurpose, OwnedSecretKey>? _keys;

    /// <summary>
    /// Uses SupervisorProcessIdentity.Current() for the supervisor, otherwise it behaves like the
    /// overload below.
    /// </summary>
    public ChannelBootstrapDocument(ChannelRole role, ChannelEndpointDescriptor endpoint, ReadOnlySpan<byte> epoch,
        IEnumerable<KeyValuePair<ChannelKeyPurpose, OwnedSecretKey>> keys, int gatewayPort = 5100)
        : this(role, endpoint, SupervisorProcessIdentity.Current(), epoch, keys, gatewayPort)
    {
    }

    public ChannelBootstrapDocument(ChannelRole role, ChannelEndpointDescriptor endpoint,
        SupervisorProcessIdentity supervisor, ReadOnlySpan<byte> epoch,
        IEnumerable<KeyValuePair<ChannelKeyPurpose, OwnedSecretKey>> keys, int gatewayPort = 5100)
    {
        // Only Gateway or Executor may receive a bootstrap, and the port must lie between 1 and
        // 65535.
        if (role is not (ChannelRole.Gateway or ChannelRole.Executor)) throw new ArgumentOutOfRangeException(nameof(role));
        ArgumentNullException.ThrowIfNull(endpoint);
        ArgumentNullException.ThrowIfNull(keys);
        ChannelKeyDerivation.ValidateEpoch(epoch);
        supervisor.Validate();
        if (gatewayPort is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(gatewayPort));

        Role = role;
        Endpoint = endpoint;
        Supervisor = supervisor;
        GatewayPort = gatewayPort;
        _epoch = epoch.ToArray();
        _keys = new Dictionary<ChannelKeyPurpose, OwnedSecretKey>();
        try
        {
            // Each key is stored as key.Copy(), so the caller keeps ownership of the instances it
            // passed in.
            foreach (KeyValuePair<ChannelKeyPurpose, OwnedSecretKey> entry in keys)
            {
                (ChannelKeyPurpose purpose, OwnedSecretKey key) = entry;
                ArgumentNullException.ThrowIfNull(key);
                // The label itself is discarded, so this call matters only if it throws for the
                // purpose.
                _ = ChannelKeyDerivation.GetLabel(purpose);
                // Each key must be exactly 32 bytes, and TryAdd rejects a second key for a purpose
                // already present.
                if (key.Length != 32 || !_keys.TryAdd(purpose, key.Copy()))
                {
                    throw new ArgumentException("Bootstrap keys must be unique 32-byte directional keys.", nameof(keys));
                }
            }
            if (_keys.Count == 0) throw new ArgumentException("At least one bootstrap key is required.", nameof(keys));
            ChannelKeyPurpose[] required = RequiredPurposes(role);
            // Purposes are already unique, so equal counts plus the presence of every required
            // purpose mean the set matches exactly, with no extras.
            if (_keys.Count != required.Length || required.Any(purpose => !_keys.ContainsKey(purpose)))
            {
                throw new ArgumentException("The bootstrap key set does not match the target process role.", nameof(keys));
            }
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public ChannelRole Role { get; }
    public ChannelEndpointDescriptor Endpoint { get; }
    public SupervisorProcessIdentity Supervisor { get; }
    public int GatewayPort { get; }
    public ReadOnlySpan<byte> Epoch => (_epoch ?? throw new ObjectDisposedException(nameof(ChannelBootstrapDocument))).AsSpan();
    public IReadOnlyCollection<ChannelKeyPurpose> KeyPurposes => (_keys ?? throw new ObjectDisposedException(nameof(ChannelBootstrapDocument))).Keys;

    /// <summary>
    /// Returns the instance the document holds, which the document disposes in its own Dispose. Use
    /// CopyKey for a key with a separate lifetime.
    /// </summary>
    public OwnedSecretKey GetKey(ChannelKeyPurpose purpose)
    {
        if (!(_keys ?? throw new ObjectDisposedException(nameof(ChannelBootstrapDocument))).TryGetValue(purpose, out OwnedSecretKey? value))
        {
            throw new KeyNotFoundException($"The bootstrap does not contain key purpose {purpose}.");
        }
        return value;
    }

    public OwnedSecretKey CopyKey(ChannelKeyPurpose purpose) => GetKey(purpose).Copy();

    /// <summary>
    /// Both roles hold seven keys: the shared request, response, capability and audit keys, plus a
    /// health request/response pair specific to the role for talking with the supervisor.
    /// </summary>
    public static ChannelKeyPurpose[] RequiredPurposes(ChannelRole role) => role switch
    {
        ChannelRole.Gateway => [
            ChannelKeyPurpose.GatewayRequest, ChannelKeyPurpose.ExecutorResponse,
            ChannelKeyPurpose.SupervisorToGatewayHealthRequest, ChannelKeyPurpose.GatewayToSupervisorHealthResponse,
            ChannelKeyPurpose.CapabilityEnvelopeV1, ChannelKeyPurpose.ExecutorAuditReceiptV1, ChannelKeyPurpose.GatewayAuditAcknowledgementV1
        ],
        ChannelRole.Executor => [
            ChannelKeyPurpose.GatewayRequest, ChannelKeyPurpose.ExecutorResponse,
            ChannelKeyPurpose.SupervisorToExecutorHealthRequest, ChannelKeyPurpose.ExecutorToSupervisorHealthResponse,
            ChannelKeyPurpose.CapabilityEnvelopeV1, ChannelKeyPurpose.ExecutorAuditReceiptV1, ChannelKeyPurpose.GatewayAuditAcknowledgementV1
        ],
        _ => throw new ArgumentOutOfRangeException(nameof(role))
    };

    /// <summary>
    /// Interlocked.Exchange hands the keys and the epoch to only one caller, so a repeat or
    /// concurrent Dispose finds null and does nothing.
    /// </summary>
    public void Dispose()
    {
        Dictionary<ChannelKeyPurpose, OwnedSecretKey>? keys = Interlocked.Exchange(ref _keys, null);
        if (keys is not null)
        {
            foreach (OwnedSecretKey key in keys.Values) key.Dispose();
            keys.Clear();
        }
        byte[]? epoch = Interlocked.Exchange(ref _epoch, null);
        if (epoch is not null) CryptographicOperations.ZeroMemory(epoch);
    }
}
