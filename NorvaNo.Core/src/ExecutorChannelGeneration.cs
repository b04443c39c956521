/*
 * Creates one set of channel secrets and the endpoint a supervisor uses to reach a Gateway and an
 * Executor. Construction fixes the endpoint: a random named pipe on Windows, or a Unix socket
 * inside a freshly created owner-only directory. The two bootstrap buffers are each handed out
 * once. Health clients report socket identities back through RecordUnixSocketIdentity. Dispose
 * wipes every buffer still held, disposes the four keys, and removes the socket and its directory
 * only when their recorded identities and permissions still match.
 */
using System.IO;
using System.Security.Cryptography;
using NorvaNo.ExecutorChannel;

namespace NorvaNo.Core;

internal sealed partial class ExecutorChannelGeneration : IDisposable
{
    /// <summary>
    /// Each candidate socket path is measured in UTF-8 bytes against this cap, which stays below
    /// the socket path limits of common Unix platforms.
    /// </summary>
    private const int ConservativeUnixSocketPathBytes = 100;
    /// <summary>
    /// The in-memory Epoch. It and the two bootstrap buffers are swapped to null atomically when
    /// taken or disposed, so each one has a single owner.
    /// </summary>
    private byte[]? _epoch;
    private byte[]? _gatewayBootstrap;
    private byte[]? _executorBootstrap;
    private OwnedSecretKey? _supervisorGatewayRequest;
    private OwnedSecretKey? _gatewaySupervisorResponse;
    private OwnedSecretKey? _supervisorExecutorRequest;
    private OwnedSecretKey? _executorSupervisorResponse;
    /// <summary>
    /// Guards _unixSocketIdentity, which RecordUnixSocketIdentity writes and CleanupEndpoint reads.
    /// </summary>
    private readonly object _unixIdentityGate = new();
    private readonly string? _unixRuntimeDirectory;
    private UnixFileIdentity? _unixSocketIdentity;
    /// <summary>
    /// Set to 1 by the first Dispose call. Interlocked.Exchange makes later calls return at once.
    /// </summary>
    private int _disposed;

    private ExecutorChannelGeneration(
        ChannelEndpointDescriptor endpoint,
        string? unixRuntimeDirectory,
        byte[] epoch,
        byte[] gatewayBootstrap,
        byte[] executorBootstrap,
        OwnedSecretKey supervisorGatewayRequest,
        OwnedSecretKey gatewaySupervisorResponse,
        OwnedSecretKey supervisorExecutorRequest,
        OwnedSecretKey executorSupervisorResponse)
    {
        Endpoint = endpoint;
        _unixRuntimeDirectory = unixRuntimeDirectory;
        _epoch = epoch;
        _gatewayBootstrap = gatewayBootstrap;
        _executorBootstrap = executorBootstrap;
        _supervisorGatewayRequest = supervisorGatewayRequest;
        _gatewaySupervisorResponse = gatewaySupervisorResponse;
        _supervisorExecutorRequest = supervisorExecutorRequest;
        _executorSupervisorResponse = executorSupervisorResponse;
    }

    public ChannelEndpointDescriptor Endpoint { get; }

    /// <summary>
    /// Passes port 5100 and the optional test base directory to the two-argument Create.
    /// </summary>
    public static ExecutorChannelGeneration Create(string? unixBaseDirectoryForTest = null)
        => Create(5100, unixBaseDirectoryForTest);

    /// <summary>
    /// The first call returns the buffer and leaves null in the field, so a second call throws, as
    /// does any call after Dispose. Once taken, the caller owns the buffer, and Dispose no longer
    /// zeroes it.
    /// </summary>
    public byte[] TakeGatewayBootstrap()
        => Interlocked.Exchange(ref _gatewayBootstrap, null)
            ?? throw new InvalidOperationException("The Gateway bootstrap was already consumed.");

    public byte[] TakeExecutorBootstrap()
        => Interlocked.Exchange(ref _executorBootstrap, null)
            ?? throw new InvalidOperationException("The Executor bootstrap was already consumed.");

    public CoreChannelHealthClient CreateHealthClient(int gatewayPort)
    {
        // The null-forgiving reads below hold only because this check runs first, since Dispose
        // nulls these fields.
        ThrowIfDisposed();
        return new CoreChannelHealthClient(
            gatewayPort,
            Endpoint,
            _epoch!,
            _supervisorGatewayRequest!,
            _gatewaySupervisorResponse!,
            _supervisorExecutorRequest!,
            _executorSupervisorResponse!,
            RecordUnixSocketIdentity);
    }

    /// <summary>
    /// Maps each requested purpose to its key from keys, keeping the order of purposes.
    /// </summary>
    private static IEnumerable<KeyValuePair<ChannelKeyPurpose, OwnedSecretKey>> Pairs(
        OwnedChannelKeys keys,
        params ChannelKeyPurpose[] purposes)
        => purposes.Select(purpose => KeyValuePair.Create(purpose, keys.GetKey(purpose)));

    private static (ChannelEndpointDescriptor Endpoint, string? RuntimeDirectory) CreateEndpoint(
        string? unixBaseDirectoryForTest)
    {
        // 16 random bytes give a 32-character lowercase hex suffix, shared by the pipe name or the
        // directory name.
        var suffix = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        if (OperatingSystem.IsWindows())
        {
            return (new ChannelEndpointDescriptor(
                ChannelTransportKind.NamedPipe,
                "norvano-executor-" + suffix,
                null), null);
        }

        // On Unix, the path length is base + 55 bytes: a separator, "lz-exec-" plus the
        // 32-character suffix, then "/executor.sock". Any base longer than 45 bytes exceeds the
        // cap, while "/tmp" gives 59.
        var (privateDirectory, identity) = CreatePrivateUnixDirectory(
            unixBaseDirectoryForTest ?? Path.GetTempPath(),
            suffix);
        var socketPath = Path.Combine(privateDirectory, "executor.sock");
        if (System.Text.Encoding.UTF8.GetByteCount(socketPath) > ConservativeUnixSocketPathBytes)
        {
            // The rejected directory is removed before retrying under /tmp with the same suffix.
            TryDeleteEmptyDirectory(privateDirectory, identity);
            if (!Directory.Exists("/tmp"))
                throw new PathTooLongException("No safe short temporary base exists for the Executor socket.");

            (privateDirectory, identity) = CreatePrivateUnixDirectory("/tmp", suffix);
            socketPath = Path.Combine(privateDirectory, "executor.sock");
            if (System.Text.Encoding.UTF8.GetByteCount(socketPath) > ConservativeUnixSocketPathBytes)
            {
                TryDeleteEmptyDirectory(privateDirectory, identity);
                // After a failed retry, the second directory is removed before throwing, so a
                // failure here leaves neither directory behind on purpose.
                throw new PathTooLongException("The Executor socket path exceeds the conservative platform limit.");
            }
        }

        return (new ChannelEndpointDescriptor(
            ChannelTransportKind.UnixDomainSocket,
            socketPath,
            identity), privateDirectory);
    }

    private static (string Directory, UnixFileIdentity Identity) CreatePrivateUnixDirectory(
        string baseDirectory,
        string suffix)
    {
        if (OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Unix runtime directories are unavailable on Windows.");
        var directory = Path.GetFullPath(Path.Combine(baseDirectory, "lz-exec-" + suffix));
        // Owner-only access (0700). CleanupEndpoint later requires exactly this mode before it
        // deletes anything.
        const UnixFileMode mode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
        var identity = UnixFileIdentityReader.CreateDirectoryExclusive(directory, mode);
        return (directory, identity);
    }

    private void CleanupEndpoint(ChannelEndpointDescriptor endpoint, string? runtimeDirectory)
    {
        if (endpoint.Kind != ChannelTransportKind.UnixDomainSocket || runtimeDirectory is null)
            return;
        if (OperatingSystem.IsWindows())
            return;

        try
        {
            var directory = Path.GetFullPath(runtimeDirectory);
            var socketPath = Path.GetFullPath(endpoint.Address);
            // Cleanup proceeds only if the socket sits directly inside the runtime directory.
            if (!string.Equals(Path.GetDirectoryName(socketPath), directory, StringComparison.Ordinal))
                return;
            const UnixFileMode directoryMode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

            // Without the identity captured at creation, nothing can be proven, so nothing is
            // deleted.
            if (endpoint.RuntimeDirectoryIdentity is not { } expectedRuntimeIdentity)
                return;

            // Never delete a same-named replacement object.
            var directoryIdentity = UnixFileIdentityReader.ReadPath(directory);
            if (!directoryIdentity.IsDirectory ||
                !directoryIdentity.IsSameObject(expectedRuntimeIdentity) ||
                directoryIdentity.Permissions != directoryMode)
            {
                return;
            }

            // An empty directory is removed without consulting the socket identity, because no
            // socket was ever bound or it is already gone.
            var entries = Directory.EnumerateFileSystemEntries(directory).ToArray();
            if (entries.Length == 0)
            {
                Directory.Delete(directory, recursive: false);
                return;
            }
            // Any extra or unexpected entry leaves the directory untouched.
            if (entries.Length != 1 ||
                !string.Equals(Path.GetFullPath(entries[0]), socketPath, StringComparison.Ordinal))
            {
                return;
            }

            UnixFileIdentity socketIdentity;
            lock (_unixIdentityGate)
            {
                // If no Executor ever reported a socket identity, the socket is left in place,
                // along with its directory.
                if (_unixSocketIdentity is null)
                    return;
                socketIdentity = _unixSocketIdentity.Value;
            }

            var socketMetadata = UnixFileIdentityReader.ReadPath(socketPath);
            // The socket must be the same object that was reported, and its mode must be exactly
            // 0600.
            if (!socketMetadata.IsSocket ||
                !socketMetadata.IsSameObject(socketIdentity) ||
                socketMetadata.Permissions != (UnixFileMode.UserRead | UnixFileMode.UserWrite))
            {
                return;
            }

            File.Delete(socketPath);
            Directory.Delete(directory, recursive: false);
        }
        catch
        {
            // Cleanup never removes a same-named replacement. Leaving a private empty
            // directory would be safer than deleting the wrong object.
        }
    }

    /// <summary>
    /// Removes a candidate directory only when it is still the object that was created and it is
    /// still empty.
    /// </summary>
    private static void TryDeleteEmptyDirectory(string path, UnixFileIdentity expectedIdentity)
    {
        if (OperatingSystem.IsWindows())
            return;
        try
        {
            var metadata = UnixFileIdentityReader.ReadPath(path);
            if (metadata.IsDirectory &&
                metadata.IsSameObject(expectedIdentity) &&
                !Directory.EnumerateFileSystemEntries(path).Any())
            {
                Directory.Delete(path, recursive: false);
            }
        }
        catch
        {
            // Best-effort only on failed UDS path-length candidate setup.
        }
    }

    /// <summary>Copies the in-memory Epoch only for focused tests; never log it.</summary>
    internal byte[] CopyEpochForTest()
    {
        ThrowIfDisposed();
        return _epoch!.ToArray();
    }

    /// <summary>
    /// Only socket identities for a Unix endpoint are kept, and others are ignored. The first
    /// report is stored. A later report for a different object throws, while a matching report
    /// overwrites the stored value.
    /// </summary>
    internal void RecordUnixSocketIdentity(UnixFileIdentity identity)
    {
        if (Endpoint.Kind != ChannelTransportKind.UnixDomainSocket || !identity.IsSocket)
            return;

        lock (_unixIdentityGate)
        {
            if (_unixSocketIdentity is { } existing)
            {
                if (!existing.IsSameObject(identity))
                    throw new InvalidDataException("Executor reported a different Unix endpoint identity.");
            }
            _unixSocketIdentity = identity;
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // Bootstraps that were never taken are zeroed here, along with the Epoch.
        var gateway = Interlocked.Exchange(ref _gatewayBootstrap, null);
        var executor = Interlocked.Exchange(ref _executorBootstrap, null);
        var epoch = Interlocked.Exchange(ref _epoch, null);
        if (gateway is not null)
            CryptographicOperations.ZeroMemory(gateway);
        if (executor is not null)
            CryptographicOperations.ZeroMemory(executor);
        if (epoch is not null)
            CryptographicOperations.ZeroMemory(epoch);

        Interlocked.Exchange(ref _supervisorGatewayRequest, null)?.Dispose();
        Interlocked.Exchange(ref _gatewaySupervisorResponse, null)?.Dispose();
        Interlocked.Exchange(ref _supervisorExecutorRequest, null)?.Dispose();
        Interlocked.Exchange(ref _executorSupervisorResponse, null)?.Dispose();

        // Filesystem cleanup runs after every secret has been wiped, so a failed cleanup cannot
        // keep key material alive.
        CleanupEndpoint(Endpoint, _unixRuntimeDirectory);
    }

    private void ThrowIfDisposed()
    {
        // Volatile.Read makes a Dispose on another thread visible before the secret fields are
        // dereferenced.
        if (Volatile.Read(ref _disposed) != 0)
            throw new ObjectDisposedException(nameof(ExecutorChannelGeneration));
    }
}
