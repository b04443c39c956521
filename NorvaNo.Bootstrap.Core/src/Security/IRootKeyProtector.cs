namespace NorvaNo.Bootstrap.Core.Security;

/// <summary>
/// Wraps the SecretStore root key with an OS facility (keychain, Secret Service).
/// </summary>
internal interface IRootKeyProtector
{
    /// <summary>Stable id stored beside the protected blob.</summary>
    string Id { get; }

    /// <summary>Whether the facility works in this session.</summary>
    bool IsAvailable { get; }

    byte[] Protect(byte[] plaintext);

    byte[] Unprotect(byte[] blob);
}
