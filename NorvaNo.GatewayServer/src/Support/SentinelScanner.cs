using System.Text.RegularExpressions;

namespace NorvaNo.GatewayServer.Support;

/// <summary>
/// The support bundle's fail-closed secret gate: a hit is any of the given secret values, or text
/// shaped like key material (a PEM private key, a provider API key, a cloud access key id).
/// </summary>
public sealed partial class SentinelScanner(IReadOnlyCollection<string>? secrets)
{
    private readonly string[] _secrets = (secrets ?? Array.Empty<string>())
        .Where(s => !string.IsNullOrWhiteSpace(s))
        .ToArray();

    [GeneratedRegex(@"-----BEGIN [A-Z ]*PRIVATE KEY-----|\bsk-(?:ant-|proj-)?[A-Za-z0-9_\-]{20,}|\bgh[pousr]_[A-Za-z0-9]{30,}|\bAKIA[0-9A-Z]{16}\b|\bxox[abpr]-[A-Za-z0-9\-]{10,}")]
    private static partial Regex KeyMaterialPattern();

    public bool HasHit(string content)
    {
        ArgumentNullException.ThrowIfNull(content);
        foreach (var secret in _secrets)
        {
            if (content.Contains(secret, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return KeyMaterialPattern().IsMatch(content);
    }
}
