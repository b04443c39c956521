using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

namespace NorvaNo.Core.SingleInstance;

/// <summary>
/// One instance of a program per data root. The lock is an exclusively opened file in the temp
/// folder named after the program and the data root key, so the tray and the supervisor (two
/// programs on one data root) do not exclude each other. The primary can listen for activation
/// requests from a later instance on a local socket beside the lock.
/// </summary>
public sealed class SingleInstanceGuard : IDisposable
{
    private readonly FileStream? _lock;
    private readonly string _socketPath;
    private readonly ILogger? _logger;
    private Socket? _listener;
    private int _disposed;

    private SingleInstanceGuard(FileStream? lockStream, string socketPath, ILogger? logger)
    {
        _lock = lockStream;
        _socketPath = socketPath;
        _logger = logger;
    }

    /// <summary>True when this process owns the data root for its program.</summary>
    public bool IsPrimary => _lock is not null;

    /// <summary>Raised on the primary when a later instance asks it to show itself.</summary>
    public event Action? ActivationRequested;

    /// <summary>
    /// Stable key of a data root: the first 16 hex characters of the SHA-256 of its full path.
    /// </summary>
    public static string ComputeKey(string dataRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataRoot));
        if (OperatingSystem.IsWindows())
            full = full.ToUpperInvariant();
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(full)))[..16];
    }

    /// <summary>
    /// Takes the guard for this program on the data root. A held lock makes a secondary guard;
    /// any other failure leaves ownership unclear and throws <see cref="InvalidOperationException"/>.
    /// </summary>
    public static SingleInstanceGuard Acquire(string dataRoot, ILogger? logger)
    {
        // The program's file name (NorvaNo, NorvaNo.Supervisor) is the role; only ".exe" is dropped,
        // since the supervisor's name itself has a dot.
        var role = Path.GetFileName(Environment.ProcessPath ?? "norvano").ToLowerInvariant();
        if (role.EndsWith(".exe", StringComparison.Ordinal))
            role = role[..^4];
        var baseName = Path.Combine(Path.GetTempPath(), $"norvano-{role}-{ComputeKey(dataRoot)}");
        try
        {
            var stream = new FileStream(baseName + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            logger?.LogDebug("Single-instance guard acquired ({Role})", role);
            return new SingleInstanceGuard(stream, baseName + ".sock", logger);
        }
        catch (IOException) when (File.Exists(baseName + ".lock"))
        {
            logger?.LogInformation("Another {Role} instance owns this data root", role);
            return new SingleInstanceGuard(null, baseName + ".sock", logger);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException("The single-instance lock could not be taken: " + ex.Message, ex);
        }
    }

    /// <summary>Asks the primary to show itself; true when it took the request in time.</summary>
    public bool TrySendActivation(TimeSpan timeout)
    {
        try
        {
            using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            using var cts = new CancellationTokenSource(timeout);
            socket.ConnectAsync(new UnixDomainSocketEndPoint(_socketPath), cts.Token).AsTask().GetAwaiter().GetResult();
            socket.Send([1]);
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogInformation("Activation signal not delivered: {Reason}", ex.Message);
            return false;
        }
    }

    /// <summary>Primary only: listens for activation requests until disposed.</summary>
    public void StartServer()
    {
        if (!IsPrimary || _listener is not null)
            return;
        // The lock is held, so a socket file left here belongs to an instance that is gone.
        File.Delete(_socketPath);
        var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(_socketPath));
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(_socketPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        listener.Listen(4);
        _listener = listener;
        _ = Task.Run(async () =>
        {
            while (Volatile.Read(ref _disposed) == 0)
            {
                try
                {
                    using var client = await listener.AcceptAsync().ConfigureAwait(false);
                    ActivationRequested?.Invoke();
                }
                catch (Exception) when (Volatile.Read(ref _disposed) != 0)
                {
                    return;
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "Activation listener failed");
                    return;
                }
            }
        });
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        if (_listener is not null)
        {
            _listener.Dispose();
            try { File.Delete(_socketPath); } catch { }
        }
        if (_lock is not null)
        {
            // Removed while still held, so no later instance can lock the old file.
            try { File.Delete(_lock.Name); } catch { }
            _lock.Dispose();
        }
    }
}
