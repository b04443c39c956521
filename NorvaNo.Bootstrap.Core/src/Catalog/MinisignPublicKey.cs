namespace NorvaNo.Bootstrap.Core.Catalog
{
    /// <summary>
    /// Parsed Minisign Ed25519 public key.
    /// </summary>
    /// <remarks>
    /// Minisign keys carry a 32-byte raw Ed25519 public key plus an
    /// 8-byte key identifier. The encoded form is base64 of
    /// <c>"Ed" || keyId(8) || pk(32)</c> (42 bytes), preceded by a
    /// <c>untrusted comment: ...</c> header line.
    /// </remarks>
    public sealed record MinisignPublicKey(byte[] KeyId, byte[] PublicKey);
}
