namespace NorvaNo.SecretStore;

/// <summary>NORVANO_SECRETSTORE_KEY does not open the vault (AES-GCM tag mismatch).</summary>
internal sealed class VaultKeyException : Exception
{
    public VaultKeyException()
        : base("NORVANO_SECRETSTORE_KEY does not open the SecretStore vault.")
    {
    }
}
