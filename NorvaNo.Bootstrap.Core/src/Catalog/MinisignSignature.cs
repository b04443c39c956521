namespace NorvaNo.Bootstrap.Core.Catalog
{
    /// <summary>
    /// Parsed minisign signature materials.
    /// </summary>
    /// <remarks>
    /// A minisign <c>.minisig</c> file has four lines: an untrusted comment,
    /// a base64 payload containing
    /// <c>algorithm(2) || keyId(8) || signature(64)</c> (74 bytes), a
    /// <c>trusted comment:</c> line, and a base64 global signature (64 bytes).
    /// </remarks>
    public sealed record MinisignSignature(
        byte[] KeyId,
        byte[] Signature,
        string TrustedComment,
        byte[] GlobalSignature,
        bool IsHashed);
}
