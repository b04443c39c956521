/*
 * Provides the building blocks of a host-local IPC channel: endpoint validation, a clock-skew
 * freshness window, a replay cache for 32-byte nonces, strict unpadded URL-safe Base64 decoding,
 * supervisor process identity and lifetime, and Unix stat identity. BoundedReplayCache runs every
 * nonce through ChannelTimestampValidator before recording it, and keeps it only until its
 * timestamp would fail that same window. SupervisorProcessLifetime.Attach recomputes the start
 * identity with GetStableStartIdentity and compares it to a stored SupervisorProcessIdentity, so a
 * reused process id is rejected. CreateDirectoryExclusive yields a directory UnixFileIdentity of
 * the kind a Unix-socket ChannelEndpointDescriptor accepts as its runtime directory identity.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NorvaNo.ExecutorChannel;

/// <summary>
/// One host-local IPC endpoint. Windows pipes use an unqualified name; Unix sockets use an
/// absolute path.
/// </summary>
public sealed record ChannelEndpointDescriptor
{
    /// <summary>
    /// The limit counts UTF-8 bytes, not characters: for example, 200 characters that each encode
    /// to 3 bytes make 600 bytes and are rejected.
    /// </summary>
    private const int MaximumEndpointUtf8Bytes = 512;

    /// <summary>
    /// No BOM, and throwOnInvalidBytes is true, so a lone surrogate makes GetByteCount throw
    /// EncoderFallbackException, which the constructor turns into an ArgumentException.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    public ChannelEndpointDescriptor(
        ChannelTransportKind kind,
        string address,
        UnixFileIdentity? runtimeDirectoryIdentity = null)
    {
        // IsDefined rejects numeric values cast to the enum that match no named member.
        if (!Enum.IsDefined(kind))
        {
            throw new ArgumentOutOfRangeException(nameof(kind));
        }

        if (string.IsNullOrWhiteSpace(address))
        {
            throw new ArgumentException("An IPC endpoint address is required.", nameof(address));
        }

        // Rejects NUL, newlines and every other char.IsControl character anywhere in the address.
        if (address.Any(char.IsControl))
        {
            throw new ArgumentException(
                "An IPC endpoint address cannot contain control characters.",
                nameof(address));
        }

        try
        {
            if (StrictUtf8.GetByteCount(address) > MaximumEndpointUtf8Bytes)
            {
                throw new ArgumentException("The IPC endpoint address is too long.", nameof(address));
            }
        }
        catch (EncoderFallbackException)
        {
            throw new ArgumentException("The IPC endpoint address is not valid UTF-8 text.", nameof(address));
        }

        // Any directory separator in a pipe name is rejected, so only a bare name gets through.
        if (kind is ChannelTransportKind.NamedPipe &&
            (address.Contains('\\') || address.Contains('/')))
        {
            throw new ArgumentException(
                "A named-pipe endpoint must be an unqualified pipe name.",
                nameof(address));
        }

        if (kind is ChannelTransportKind.UnixDomainSocket && !Path.IsPathFullyQualified(address))
        {
            throw new ArgumentException(
                "A Unix-domain socket endpoint must be an absolute path.",
                nameof(address));
        }

        // The identity is optional for Unix sockets and forbidden for pipes; a null identity skips
        // both identity checks.
        if (kind is ChannelTransportKind.NamedPipe && runtimeDirectoryIdentity.HasValue)
        {
            throw new ArgumentException(
                "A named-pipe endpoint cannot carry Unix directory identity.",
                nameof(runtimeDirectoryIdentity));
        }

        if (runtimeDirectoryIdentity is { } directoryIdentity && !directoryIdentity.IsDirectory)
        {
            throw new ArgumentException(
                "The Unix runtime identity must describe a directory.",
                nameof(runtimeDirectoryIdentity));
        }

        Kind = kind;
        Address = address;
        RuntimeDirectoryIdentity = runtimeDirectoryIdentity;
    }

    public ChannelTransportKind Kind { get; }

    public string Address { get; }

    public UnixFileIdentity? RuntimeDirectoryIdentity { get; }
}

/// <summary>Bounded timestamp freshness check.</summary>
public sealed class ChannelTimestampValidator
{
    private readonly TimeProvider _timeProvider;

    public ChannelTimestampValidator(TimeProvider? timeProvider = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Accepts timestamps in the inclusive window [now - skew, now + skew]; with a 30 000 ms skew
    /// and now = 1 000 000, values 970 000 through 1 030 000 pass.
    /// </summary>
    public bool IsAccepted(long timestampUnixMilliseconds)
    {
        long now = _timeProvider.GetUtcNow().ToUnixTimeMilliseconds();
        // The checked cast throws OverflowException instead of wrapping if the skew's milliseconds
        // do not fit in a long.
        long skew = checked((long)ExecutorChannelConstants.AllowedClockSkew.TotalMilliseconds);
        // Saturating arithmetic clamps the bounds at long.MinValue and long.MaxValue instead of
        // overflowing when now is near either end.
        long earliest = now < long.MinValue + skew ? long.MinValue : now - skew;
        long latest = now > long.MaxValue - skew ? long.MaxValue : now + skew;
        return timestampUnixMilliseconds >= earliest && timestampUnixMilliseconds <= latest;
    }
}

/// <summary>In-process supervisor check that prevents nonce reuse inside the timestamp window.</summary>
public sealed class BoundedReplayCache
{
    private readonly TimeProvider _timeProvider;
    private readonly ChannelTimestampValidator _timestampValidator;
    private readonly object _gate = new();
    /// <summary>
    /// Maps each nonce to the Unix-millisecond time after which it no longer counts as a duplicate;
    /// pre-sized to the 4096-entry cap used in TryAccept.
    /// </summary>
    private readonly Dictionary<NonceKey, long> _entries = new(4096);

    public BoundedReplayCache(TimeProvider? timeProvider = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
        _timestampValidator = new ChannelTimestampValidator(_timeProvider);
    }

    public int Count
    {
        get
        {
            lock (_gate)
            {
                return _entries.Count;
            }
        }
    }

    /// <summary>
    /// Checks run in order: nonce length, timestamp freshness, then duplicate and capacity under
    /// the lock. Expiry is timestamp + skew, the last instant that timestamp still passes
    /// IsAccepted. Once an entry expires, a replay of the same message is rejected as stale
    /// instead, so forgetting it is harmless.
    /// </summary>
    public ReplayCacheResult TryAccept(ReadOnlySpan<byte> nonce, long timestampUnixMilliseconds)
    {
        if (nonce.Length != 32)
        {
            return ReplayCacheResult.InvalidNonce;
        }

        if (!_timestampValidator.IsAccepted(timestampUnixMilliseconds))
        {
            return ReplayCacheResult.StaleTimestamp;
        }

        NonceKey key = new(nonce);
        long skew = checked((long)ExecutorChannelConstants.AllowedClockSkew.TotalMilliseconds);
        // The checked addition throws OverflowException for a timestamp so close to long.MaxValue
        // that adding the skew would overflow.
        long expiresAt = checked(timestampUnixMilliseconds + skew);
        lock (_gate)
        {
            long now = _timeProvider.GetUtcNow().ToUnixTimeMilliseconds();
            // An entry with the same key that has already expired is not a duplicate and gets
            // overwritten below with the new expiry.
            if (_entries.TryGetValue(key, out long observedExpiry) && observedExpiry >= now)
            {
                return ReplayCacheResult.Duplicate;
            }

            // Pruning happens only when the cache is full. ToArray copies the expired keys first,
            // because removing from the dictionary while enumerating it would throw.
            if (_entries.Count >= 4096)
            {
                foreach (NonceKey candidate in _entries.Where(pair => pair.Value < now).Select(pair => pair.Key).ToArray())
                {
                    _ = _entries.Remove(candidate);
                }

                // If nothing has expired, the nonce is not recorded and the caller receives
                // CapacityExceeded instead of Accepted.
                if (_entries.Count >= 4096)
                {
                    return ReplayCacheResult.CapacityExceeded;
                }
            }

            _entries[key] = expiresAt;
            return ReplayCacheResult.Accepted;
        }
    }

    /// <summary>
    /// Packs the 32 nonce bytes into four ulongs so the record struct's generated equality and hash
    /// compare the whole nonce by value. The constructor reads 32 bytes, which TryAccept's length
    /// check guarantees.
    /// </summary>
    private readonly record struct NonceKey(ulong A, ulong B, ulong C, ulong D)
    {
        public NonceKey(ReadOnlySpan<byte> value)
            : this(
                BinaryPrimitives.ReadUInt64BigEndian(value),
                BinaryPrimitives.ReadUInt64BigEndian(value.Slice(8)),
                BinaryPrimitives.ReadUInt64BigEndian(value.Slice(16)),
                BinaryPrimitives.ReadUInt64BigEndian(value.Slice(24)))
        {
        }
    }
}

/// <summary>Unpadded URL-safe Base64 helpers for protocol transfer encodings.</summary>
public static class Base64Url
{
    /// <summary>
    /// Strips padding and swaps the two symbols: bytes FB FF encode to "+/8=" and come out as
    /// "-_8".
    /// </summary>
    public static string Encode(ReadOnlySpan<byte> value)
    {
        return Convert.ToBase64String(value, Base64FormattingOptions.None)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    /// <summary>
    /// Accepts only canonical unpadded URL-safe text. On any failure it returns false with value
    /// set to an empty array.
    /// </summary>
    public static bool TryDecode(string? encoded, int maximumDecodedLength, out byte[] value)
    {
        value = [];
        // Decoded output is capped at 64 KiB regardless of the caller's request.
        if (maximumDecodedLength <= 0 || maximumDecodedLength > 64 * 1024)
        {
            return false;
        }

        if (string.IsNullOrEmpty(encoded))
        {
            return false;
        }

        // This is the unpadded length of maximumDecodedLength bytes, ceil(4n/3); for n = 32 it is
        // (128 + 2) / 3 = 43. Longer input is rejected before anything is allocated.
        int maximumEncodedLength = checked(maximumDecodedLength * 4 + 2) / 3;
        if (encoded.Length > maximumEncodedLength ||
            encoded.Contains('=') ||
            encoded.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not '-' and not '_'))
        {
            return false;
        }

        // Unpadded Base64 never has a length of 1 mod 4, because a single leftover character
        // cannot carry a full byte.
        int remainder = encoded.Length % 4;
        if (remainder is 1)
        {
            return false;
        }

        // Restores the padding the decoder needs: a remainder of 2 adds "==", 3 adds "=", and 0
        // adds nothing.
        int suffixLength = (4 - remainder) % 4;
        char[] standard = new char[encoded.Length + suffixLength];
        encoded.AsSpan().CopyTo(standard);
        for (int index = 0; index < encoded.Length; index++)
        {
            standard[index] = encoded[index] switch
            {
                '-' => '+',
                '_' => '/',
                _ => encoded[index],
            };
        }

        standard.AsSpan(encoded.Length).Fill('=');
        try
        {
            byte[] decoded = Convert.FromBase64CharArray(standard, 0, standard.Length);
            // The round-trip comparison rejects non-canonical text whose unused trailing bits are
            // set. For example, "-_9" decodes to the same bytes as "-_8" but re-encodes to "-_8",
            // so it fails. Empty results are rejected too.
            if (decoded.Length == 0 ||
                decoded.Length > maximumDecodedLength ||
                    !string.Equals(Encode(decoded), encoded, StringComparison.Ordinal))
            {
                // Rejected output is zeroed before it is dropped, and the finally block clears the
                // converted character copy on every path.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(decoded);
                return false;
            }

            value = decoded;
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
        finally
        {
            Array.Clear(standard);
        }
    }

    /// <summary>
    /// Requires the exact unpadded length for expectedLength bytes, so a 32-byte value must arrive
    /// as exactly 43 characters. Lengths above 4096 bytes are refused.
    /// </summary>
    public static bool TryDecodeFixed(string? encoded, int expectedLength, out byte[] value)
    {
        value = [];
        if (expectedLength <= 0 || expectedLength > 4096)
        {
            return false;
        }

        int exactEncodedLength = checked(expectedLength * 4 + 2) / 3;
        if (encoded?.Length != exactEncodedLength)
        {
            return false;
        }

        if (!TryDecode(encoded, expectedLength, out byte[] decoded))
        {
            return false;
        }

        // TryDecode only bounds the length from above; this rejects any result that is not exactly
        // expectedLength bytes.
        if (decoded.Length != expectedLength)
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(decoded);
            return false;
        }

        value = decoded;
        return true;
    }
}

/// <summary>Process identity formed by the process id and a stable start time.</summary>
public readonly record struct SupervisorProcessIdentity(int ProcessId, long StartTimeUtcTicks)
{
    /// <summary>
    /// Pairs Environment.ProcessId with the start identity read from the same process.
    /// </summary>
    public static SupervisorProcessIdentity Current()
    {
        using Process process = Process.GetCurrentProcess();
        return new SupervisorProcessIdentity(Environment.ProcessId, GetStableStartIdentity(process));
    }

    /// <summary>
    /// Units differ by platform: UTC DateTime ticks off Linux, and clock ticks since boot on Linux.
    /// A value is only comparable to another value this method produced on the same host.
    /// </summary>
    internal static long GetStableStartIdentity(Process process)
    {
        ArgumentNullException.ThrowIfNull(process);
        if (!OperatingSystem.IsLinux())
        {
            return process.StartTime.ToUniversalTime().Ticks;
        }

        // Stat.startTime is process-start ticks since boot. Parse the fields after comm
        // directly.
        string statistics = File.ReadAllText($"/proc/{process.Id}/stat");
        // The command name inside the parentheses can itself contain spaces or ')', so parsing
        // starts after the last ')'.
        int commandEnd = statistics.LastIndexOf(')');
        if (commandEnd < 0 || commandEnd + 1 >= statistics.Length)
        {
            throw new InvalidDataException(
                "The Linux supervisor process identity is unavailable.");
        }

        string[] fields = statistics[(commandEnd + 1)..].Split(
            ' ',
            StringSplitOptions.RemoveEmptyEntries);
        // After the ')' split, index 0 is the state field, so index 19 is the stat start-time
        // field. NumberStyles.None rejects signs and whitespace, and zero or negative values are
        // also rejected.
        if (fields.Length <= 19 ||
            !long.TryParse(fields[19], NumberStyles.None, CultureInfo.InvariantCulture, out long startTicks) ||
            startTicks <= 0)
        {
            throw new InvalidDataException(
                "The Linux supervisor process identity is unavailable.");
        }

        return startTicks;
    }

    public void Validate()
    {
        if (ProcessId <= 0 || StartTimeUtcTicks <= 0)
        {
            throw new ArgumentException(
                "A valid supervisor process identity is required.");
        }
    }
}

/// <summary>
/// Closable handle to an authenticated supervisor process.
/// Closing this object does not stop the supervisor.
/// </summary>
public sealed class SupervisorProcessLifetime : IDisposable
{
    private Process? _process;

    private SupervisorProcessLifetime(Process process)
    {
        _process = process;
    }

    /// <summary>
    /// Comparing the recomputed start identity to the stored one catches a process id that has been
    /// reused by a different process. A process that has exited is also refused.
    /// </summary>
    public static SupervisorProcessLifetime Attach(
        SupervisorProcessIdentity identity)
    {
        identity.Validate();
        Process? process = null;
        try
        {
            process = Process.GetProcessById(identity.ProcessId);
            if (SupervisorProcessIdentity.GetStableStartIdentity(process) !=
                identity.StartTimeUtcTicks ||
                process.HasExited)
            {
                throw InvalidSupervisor();
            }

            return new SupervisorProcessLifetime(process);
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidDataException or InvalidOperationException or
            IOException or UnauthorizedAccessException or Win32Exception)
        {
            process?.Dispose();
            throw InvalidSupervisor();
        }
    }

    /// <summary>
    /// After Dispose, _process is null and this throws ObjectDisposedException.
    /// </summary>
    public Task WaitForExitAsync(CancellationToken cancellationToken = default)
    {
        return (Volatile.Read(ref _process) ?? throw new ObjectDisposedException(
            nameof(SupervisorProcessLifetime))).WaitForExitAsync(cancellationToken);
    }

    public void Dispose()
    {
        // Exchange lets only one caller dispose the Process, which makes repeated or concurrent
        // Dispose calls no-ops. It releases the handle without touching the supervisor.
        Interlocked.Exchange(ref _process, null)?.Dispose();
    }

    private static InvalidDataException InvalidSupervisor()
    {
        return new InvalidDataException("The authenticated supervisor process is unavailable.");
    }
}

/// <summary>Stable filesystem object facts supplied by a host's POSIX stat(2).</summary>
public readonly record struct UnixFileIdentity(long Device, long Inode, int Mode)
{
    /// <summary>
    /// These are the POSIX st_mode layouts: S_IFMT 0170000, S_IFDIR 0040000, S_IFLNK 0120000,
    /// S_IFSOCK 0140000, and permission bits 07777, including setuid, setgid and sticky.
    /// </summary>
    private const int FileTypeMask = 0b1111_0000_0000_0000;
    private const int DirectoryType = 0b0100_0000_0000_0000;
    private const int SymbolicLinkType = 0b1010_0000_0000_0000;
    private const int SocketType = 0b1100_0000_0000_0000;
    private const int PermissionMask = 0b0000_1111_1111_1111;

    public bool IsDirectory => (Mode & FileTypeMask) == DirectoryType;

    public bool IsSymbolicLink => (Mode & FileTypeMask) == SymbolicLinkType;

    public bool IsSocket => (Mode & FileTypeMask) == SocketType;

    public UnixFileMode Permissions => (UnixFileMode)(Mode & PermissionMask);

    /// <summary>
    /// Permission bits are ignored, so a chmod does not change identity, but a different device,
    /// inode or file type does.
    /// </summary>
    public bool IsSameObject(UnixFileIdentity other)
    {
        return Device == other.Device &&
               Inode == other.Inode &&
               (Mode & FileTypeMask) == (other.Mode & FileTypeMask);
    }
}

/// <summary>
/// Reads stat(2) facts through the runtime's native shim without following the final path
/// component.
/// </summary>
public static class UnixFileIdentityReader
{
    /// <summary>
    /// Uses lstat, so a symbolic link at the path is reported as a link and not as its target.
    /// </summary>
    [UnsupportedOSPlatform("windows")]
    public static UnixFileIdentity ReadPath(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Unix filesystem identity is unavailable on Windows.");
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // A nonzero return means failure; CreateIOException wraps the native error captured
        // because of SetLastError.
        if (NativeMethods.LStat(path, out NativeFileStatus status) != 0)
        {
            throw CreateIOException("Unable to inspect the Unix endpoint path.");
        }

        return ToIdentity(status);
    }

    /// <summary>
    /// Atomically creates an exclusive directory, then applies and proves its exact permissions.
    /// </summary>
    [UnsupportedOSPlatform("windows")]
    public static UnixFileIdentity CreateDirectoryExclusive(string path, UnixFileMode mode)
    {
        if (OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Unix runtime directories are unavailable on Windows.");
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // mkdir fails if anything, including a symbolic link, already exists at the path, which is
        // what makes creation exclusive. The process umask can strip bits from mode.
        if (NativeMethods.MkDir(path, (int)mode) != 0)
        {
            throw CreateIOException("Unable to create an exclusive Executor runtime directory.");
        }

        UnixFileIdentity created = ReadPath(path);
        if (!created.IsDirectory || created.IsSymbolicLink)
        {
            throw new IOException("The Executor runtime path is not the directory just created.");
        }
        // Re-applies the exact mode, because the umask may have removed bits during mkdir.
        File.SetUnixFileMode(path, mode);
        // A second lstat proves the same directory, matched by device, inode and type, now carries
        // exactly the requested permissions.
        UnixFileIdentity afterPermissionChange = ReadPath(path);
        if (!created.IsSameObject(afterPermissionChange) ||
            !afterPermissionChange.IsDirectory ||
            afterPermissionChange.Permissions != mode)
        {
            throw new IOException("The Executor runtime directory changed during permission setup.");
        }

        return afterPermissionChange;
    }

    private static UnixFileIdentity ToIdentity(NativeFileStatus status)
    {
        return new(
            status.Dev,
            status.Ino,
            status.Mode);
    }

    private static IOException CreateIOException(string message)
    {
        int error = Marshal.GetLastPInvokeError();
        return new IOException(message, new Win32Exception(error));
    }

    /// <summary>
    /// Only Dev, Ino and Mode are read. The field order and sizes set how the out parameter is
    /// marshalled from the native shim.
    /// </summary>
    internal struct NativeFileStatus
    {
        internal int Flags;
        internal int Mode;
        internal uint Uid;
        internal uint Gid;
        internal long Size;
        internal long ATime;
        internal long ATimeNsec;
        internal long MTime;
        internal long MTimeNsec;
        internal long CTime;
        internal long CTimeNsec;
        internal long BirthTime;
        internal long BirthTimeNsec;
        internal long Dev;
        internal long RDev;
        internal long Ino;
        internal uint UserFlags;
        internal int HardLinkCount;
    }

    private static class NativeMethods
    {
        [DllImport("libSystem.Native", EntryPoint = "SystemNative_LStat", SetLastError = true)]
        internal static extern int LStat(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
            out NativeFileStatus output);

        [DllImport("libSystem.Native", EntryPoint = "SystemNative_MkDir", SetLastError = true)]
        internal static extern int MkDir(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
            int mode);
    }
}

/// <summary>
/// No member has the value 0, so default(CapabilityAuthorizationBasis) matches no named basis and
/// Enum.IsDefined rejects it.
/// </summary>
public enum CapabilityAuthorizationBasis : byte
{
    PolicyAllow = 1,
    PreApprovedAction = 2,
    GovernedExecSafePath = 3,
    ExactArgvGrant = 4,
    BinaryAnyArgsGrant = 5,
    PerInvocationApproval = 6,
    RuntimePathGrant = 7,
    RuntimeDomainGrant = 8,
    RedirectGrant = 9,
}
