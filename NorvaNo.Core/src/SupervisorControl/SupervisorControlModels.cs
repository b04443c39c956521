using System.Security.Cryptography;
using NorvaNo.ExecutorChannel;

namespace NorvaNo.Core.SupervisorControl;

public static partial class SupervisorControlProtocol
{
    /// <summary>
    /// Separate HKDF labels give the request and response directions independent keys, so a request
    /// tag cannot verify as a response. Changing any label changes every derived byte.
    /// </summary>
    public const string TrayRequestLabel = "norvano/supervisor-control/v1/tray-request";
    public const string SupervisorResponseLabel = "norvano/supervisor-control/v1/supervisor-response";
    public const string EpochLabel = "norvano/supervisor-control/v1/epoch";
    public const string MediaType = "application/json";
    public const string StatusRoute = "/supervisor/status";
    public const string RestartRoute = "/supervisor/restart";
    public const string PendingDesktopActionsRoute = "/supervisor/pending-desktop-actions";
    public const string DesktopActionResultRoute = "/supervisor/desktop-action-result";
    public const string StopRoute = "/supervisor/stop";

    /// <summary>
    /// Named-pipe name the supervisor will listen on (Windows only).
    /// Tray opens this same name via NamedPipeClientStream so both sides
    /// agree without a discovery step.
    /// </summary>
    public static string WindowsPipeName(string dataRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        return "norvano-supervisor-"
            + NorvaNo.Core.SingleInstance.SingleInstanceGuard.ComputeKey(dataRoot);
    }

    /// <summary>
    /// The same key that suffixes the pipe name.
    /// </summary>
    public static string DataRootKey(string dataRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        return NorvaNo.Core.SingleInstance.SingleInstanceGuard.ComputeKey(dataRoot);
    }
}

public sealed class SupervisorControlKeys : IDisposable
{
    private OwnedSecretKey? _trayRequestKey;
    private OwnedSecretKey? _supervisorResponseKey;
    private byte[]? _epoch;

    /// <summary>
    /// Takes ownership of both keys and the epoch array; Dispose releases them.
    /// </summary>
    internal SupervisorControlKeys(
        OwnedSecretKey trayRequestKey,
        OwnedSecretKey supervisorResponseKey,
        byte[] epoch)
    {
        _trayRequestKey = trayRequestKey;
        _supervisorResponseKey = supervisorResponseKey;
        _epoch = epoch;
    }

    public OwnedSecretKey TrayRequestKey
        => _trayRequestKey
           ?? throw new ObjectDisposedException(nameof(SupervisorControlKeys));

    public OwnedSecretKey SupervisorResponseKey
        => _supervisorResponseKey
           ?? throw new ObjectDisposedException(nameof(SupervisorControlKeys));

    /// <summary>
    /// This is the live array, so Memory obtained earlier reads zeros after Dispose.
    /// </summary>
    public ReadOnlyMemory<byte> Epoch
        => _epoch
           ?? throw new ObjectDisposedException(nameof(SupervisorControlKeys));

    /// <summary>
    /// Each field is swapped out with Interlocked.Exchange, so repeated or concurrent Dispose calls
    /// release each key and zero the epoch only once.
    /// </summary>
    public void Dispose()
    {
        OwnedSecretKey? trayKey = Interlocked.Exchange(ref _trayRequestKey, null);
        trayKey?.Dispose();

        OwnedSecretKey? responseKey = Interlocked.Exchange(ref _supervisorResponseKey, null);
        responseKey?.Dispose();

        byte[]? epoch = Interlocked.Exchange(ref _epoch, null);
        if (epoch is not null)
            CryptographicOperations.ZeroMemory(epoch);
    }
}

public sealed record SupervisorAgentHealthRow(
    string AgentId,
    string DisplayName,
    bool IsHealthy);
