using System.Security.Cryptography;
using System.Text;

namespace NorvaNo.ExecutorChannel;

/// <summary>
/// Derives one directional key per purpose from a 32-byte root secret with HKDF-SHA256, salted by
/// the 16-byte epoch and labelled by the purpose, so no two purposes ever share a key.
/// </summary>
public static class ChannelKeyDerivation
{
    public static void ValidateEpoch(ReadOnlySpan<byte> epoch)
    {
        if (epoch.Length != ExecutorChannelConstants.EpochSize)
        {
            throw new ArgumentException("A channel epoch must be 16 bytes.", nameof(epoch));
        }
    }

    public static string GetLabel(ChannelKeyPurpose purpose) => purpose switch
    {
        ChannelKeyPurpose.GatewayRequest => "norvano.channel.v1.gateway-request",
        ChannelKeyPurpose.ExecutorResponse => "norvano.channel.v1.executor-response",
        ChannelKeyPurpose.SupervisorToGatewayHealthRequest => "norvano.channel.v1.supervisor-gateway-health-request",
        ChannelKeyPurpose.GatewayToSupervisorHealthResponse => "norvano.channel.v1.gateway-supervisor-health-response",
        ChannelKeyPurpose.SupervisorToExecutorHealthRequest => "norvano.channel.v1.supervisor-executor-health-request",
        ChannelKeyPurpose.ExecutorToSupervisorHealthResponse => "norvano.channel.v1.executor-supervisor-health-response",
        ChannelKeyPurpose.CapabilityEnvelopeV1 => "norvano.channel.v1.capability-envelope",
        ChannelKeyPurpose.ExecutorAuditReceiptV1 => "norvano.channel.v1.executor-audit-receipt",
        ChannelKeyPurpose.GatewayAuditAcknowledgementV1 => "norvano.channel.v1.gateway-audit-acknowledgement",
        _ => throw new ArgumentOutOfRangeException(nameof(purpose))
    };

    /// <summary>Derives every purpose's key for one channel generation.</summary>
    public static OwnedChannelKeys DeriveKeys(ReadOnlySpan<byte> rootSecret, ReadOnlySpan<byte> epoch)
    {
        if (rootSecret.Length != ExecutorChannelConstants.RootSecretSize)
        {
            throw new ArgumentException("A channel root secret must be 32 bytes.", nameof(rootSecret));
        }
        ValidateEpoch(epoch);
        var keys = new Dictionary<ChannelKeyPurpose, OwnedSecretKey>();
        Span<byte> output = stackalloc byte[ExecutorChannelConstants.KeySize];
        try
        {
            foreach (ChannelKeyPurpose purpose in Enum.GetValues<ChannelKeyPurpose>())
            {
                HKDF.DeriveKey(HashAlgorithmName.SHA256, rootSecret, output, epoch, Encoding.ASCII.GetBytes(GetLabel(purpose)));
                keys.Add(purpose, new OwnedSecretKey(output));
            }
            return new OwnedChannelKeys(keys);
        }
        catch
        {
            foreach (OwnedSecretKey key in keys.Values) key.Dispose();
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(output);
        }
    }
}
