using NorvaNo.Common.Security;
using System.Security.Cryptography;

namespace NorvaNo.GatewayServer.Authentication;

/// <summary>
/// Produces and validates HMAC-signed session tokens for local-only authentication.
/// Each token carries an embedded issue timestamp so it can be validated without a
/// database round-trip.
/// </summary>
public sealed class LocalSessionTokenService
{
    private readonly byte[] _signingKey;
    private readonly TimeSpan _lifetime;

    public LocalSessionTokenService(TimeSpan? lifetime = null)
    {
        _lifetime = lifetime ?? TimeSpan.FromHours(8);
        // The key is random per instance and held only in memory. Every issued token stops
        // validating once this instance is replaced, for example after a process restart.
        _signingKey = RandomNumberGenerator.GetBytes(32);
    }

    /// <summary>
    /// Testable internals constructor. Allows tests to inject a known key without exposing
    /// the internal signing key through the public API surface.
    /// </summary>
    internal LocalSessionTokenService(byte[] signingKey, TimeSpan lifetime)
    {
        ArgumentNullException.ThrowIfNull(signingKey);
        _signingKey = signingKey;
        _lifetime = lifetime;
    }

    /// <summary>
    /// Creates a new session token in the format "&lt;issue_timestamp_base64&gt;.&lt;hmac_signature&gt;".
    /// </summary>
    public string Issue()
    {
        var issuedAt = DateTimeOffset.UtcNow;
        var timestamp = issuedAt.UtcTicks.ToString();
        var value = $"norvano-session|{timestamp}";
        var signature = HmacSigner.Sign(value, _signingKey);
        // The HMAC covers "norvano-session|<ticks>", not the Base64 text. The ticks are 100-ns
        // units since 0001-01-01 UTC, sent as their decimal digits in Base64.
        return $"{Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(timestamp))}.{signature}";
    }

    /// <summary>
    /// Validates a session token: checks format, verifies the HMAC signature with the
    /// signing key, and rejects tokens whose embedded timestamp exceeds the session lifetime.
    /// </summary>
    public bool Validate(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return false;

        var dotIndex = token.IndexOf('.');
        // The first dot must have at least one character on each side.
        if (dotIndex < 1 || dotIndex >= token.Length - 1)
            return false;

        var timestampB64 = token.Substring(0, dotIndex);
        var signature = token.Substring(dotIndex + 1);
        byte[] timestampBytes;
        try
        {
            timestampBytes = Convert.FromBase64String(timestampB64);
        }
        catch (FormatException)
        {
            return false;
        }

        var timestampString = System.Text.Encoding.UTF8.GetString(timestampBytes);
        if (!long.TryParse(timestampString, out var ticks))
            return false;

        // The decoded text, not the parsed number, is signed again, so the verified input is
        // byte-identical to what Issue signed.
        var value = $"norvano-session|{timestampString}";
        if (!HmacSigner.Verify(value, _signingKey, signature))
            return false;

        // This is reached only after the signature matches, so the ticks came from Issue and are
        // within DateTimeOffset's range.
        var issuedAt = new DateTimeOffset(ticks, TimeSpan.Zero);
        var age = DateTimeOffset.UtcNow - issuedAt;
        // A timestamp in the future is refused, so a backward clock change invalidates tokens
        // until time catches up. An age exactly equal to the lifetime still passes.
        if (age < TimeSpan.Zero || age > _lifetime)
            return false;

        return true;
    }

    public TimeSpan Lifetime => _lifetime;
}
