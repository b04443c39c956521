/*
 * Shared sizes, limits and identifiers for the executor channel; the audit protocol uses the
 * version, algorithm id, epoch, SHA-256, tag and audit-size values.
 */
namespace NorvaNo.ExecutorChannel;

public static class ExecutorChannelConstants
{
    /// <summary>
    /// The audit protocol writes and checks this as a two-byte header field.
    /// </summary>
    public const ushort ProtocolVersion = 1;
    public const byte AlgorithmHmacSha256 = 1;
    public const int RootSecretSize = 32;
    public const int EpochSize = 16;
    public const int KeySize = 32;
    public const int NonceSize = 32;
    public const int Sha256Size = 32;
    public const int MacSize = 32;
    public const int MaximumBootstrapSize = 4096;
    public const long MaximumRequestBodySize = 8 * 1024 * 1024;
    public const long MaximumResponseBodySize = 32L * 1024 * 1024;
    /// <summary>
    /// Upper bound for a whole audit message, its 32-byte tag included.
    /// </summary>
    public const int MaximumAuditMessageSize = 4096;
    public const int ReplayCacheCapacity = 4096;
    public static readonly TimeSpan AllowedClockSkew = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan BootstrapReadTimeout = TimeSpan.FromSeconds(5);
}
