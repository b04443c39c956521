using System.Security.Cryptography;
using System.Text;
using NorvaNo.ExecutorChannel;

namespace NorvaNo.Core.SupervisorControl;

public static partial class SupervisorControlProtocol
{
    /// <summary>
    /// Deterministic with an empty salt: one admin key always yields the same two 32-byte keys and
    /// 16-byte epoch.
    /// </summary>
    public static SupervisorControlKeys DeriveKeys(string adminKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(adminKey);
        byte[] adminKeyBytes = Encoding.UTF8.GetBytes(adminKey);
        byte[] epoch = new byte[ExecutorChannelConstants.EpochSize];
        Span<byte> output = stackalloc byte[ExecutorChannelConstants.KeySize];
        OwnedSecretKey? trayKey = null;
        OwnedSecretKey? responseKey = null;

        try
        {
            HKDF.DeriveKey(
                HashAlgorithmName.SHA256,
                adminKeyBytes,
                output,
                default,
                Encoding.ASCII.GetBytes(TrayRequestLabel));
            trayKey = new OwnedSecretKey(output);
            // The buffer is reused for the next derivation, so it is cleared in between.
            CryptographicOperations.ZeroMemory(output);

            HKDF.DeriveKey(
                HashAlgorithmName.SHA256,
                adminKeyBytes,
                output,
                default,
                Encoding.ASCII.GetBytes(SupervisorResponseLabel));
            responseKey = new OwnedSecretKey(output);
            CryptographicOperations.ZeroMemory(output);

            HKDF.DeriveKey(
                HashAlgorithmName.SHA256,
                adminKeyBytes,
                epoch,
                default,
                Encoding.ASCII.GetBytes(EpochLabel));

            var keys = new SupervisorControlKeys(trayKey, responseKey, epoch);
            // Ownership is intentionally transferred; the normal dispose paths below
            // must not also dispose these secret-key wrappers.
            trayKey = null;
            responseKey = null;
            // The empty array keeps the finally block from zeroing the epoch that keys now holds.
            epoch = [];
            return keys;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(output);
            CryptographicOperations.ZeroMemory(adminKeyBytes);
            // On failure, partly built keys are disposed and the epoch zeroed; on success nothing
            // here touches them.
            if (epoch.Length != 0)
                CryptographicOperations.ZeroMemory(epoch);
            trayKey?.Dispose();
            responseKey?.Dispose();
        }
    }
}
