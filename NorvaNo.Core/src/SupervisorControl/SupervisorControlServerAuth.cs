/*
 * Authenticates tray-to-supervisor requests and signs supervisor-to-tray responses with
 * HMAC-SHA256 over an encoded transcript. TryAuthenticate checks the fixed channel headers, the
 * timestamp, the epoch, the MAC and the replay cache, in that order. Its output request ID is then
 * passed to SignResponse, which binds the response to that request. One epoch, two separate keys
 * (one per direction) and a shared TimeProvider feed both paths. Dispose clears this instance's
 * key material, so it must come after the last call.
 */
using System.Security.Cryptography;
using NorvaNo.ExecutorChannel;

namespace NorvaNo.Core.SupervisorControl;

public sealed class SupervisorControlServerAuth : IDisposable
{
    private readonly byte[] _epoch;
    private readonly OwnedSecretKey _trayRequestKey;
    private readonly OwnedSecretKey _supervisorResponseKey;
    /// <summary>
    /// Remembers accepted nonces so that a repeated request is refused.
    /// </summary>
    private readonly BoundedReplayCache _replayCache;
    private readonly ChannelTimestampValidator _timestampValidator;
    private readonly TimeProvider _timeProvider;

    public SupervisorControlServerAuth(
        SupervisorControlKeys keys,
        TimeProvider? timeProvider = null
    )
    {
        // Both the replay cache and the timestamp validator use the same clock as SignResponse.
        ArgumentNullException.ThrowIfNull(keys);
        _epoch = keys.Epoch.ToArray();
        _trayRequestKey = keys.TrayRequestKey.Copy();
        _supervisorResponseKey = keys.SupervisorResponseKey.Copy();
        _timeProvider = timeProvider ?? TimeProvider.System;
        _replayCache = new BoundedReplayCache(_timeProvider);
        _timestampValidator = new ChannelTimestampValidator(_timeProvider);
    }

    /// <summary>
    /// Disposes the keys obtained in the constructor and zeroes the epoch array held in the field.
    /// </summary>
    public void Dispose()
    {
        _trayRequestKey.Dispose();
        _supervisorResponseKey.Dispose();
        CryptographicOperations.ZeroMemory(_epoch);
    }

    /// <summary>
    /// Returns true only when every check passes. On success, requestId holds the request nonce,
    /// which SignResponse needs.
    /// </summary>
    public bool TryAuthenticate(
        string method,
        string route,
        Func<string, string?> getSingleHeader,
        byte[] body,
        out byte[] requestId
    )
    {
        ArgumentNullException.ThrowIfNull(getSingleHeader);
        ArgumentNullException.ThrowIfNull(body);
        // Assigned first so that requestId is empty on every false return.
        requestId = [];
        // Each header must match exactly. A missing header gives null, which matches none of these
        // values.
        if (getSingleHeader("X-NorvaNo-Channel-Version") != "1"
            || getSingleHeader("X-NorvaNo-Channel-Algorithm") != "hmac-sha256"
            || getSingleHeader("X-NorvaNo-Channel-Issuer") != "tray"
            || getSingleHeader("X-NorvaNo-Channel-Audience") != "supervisor")
        {
            return false;
        }

        string? timestampText = getSingleHeader("X-NorvaNo-Channel-Timestamp");
        // Only canonical decimal digits are accepted. NumberStyles.None rejects signs and
        // whitespace, and the round-trip comparison rejects forms such as "0123", which parses to
        // 123 but formats back as "123".
        if (timestampText is null
            || !long.TryParse(
                timestampText,
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out long timestamp
            )
            || !string.Equals(
                timestamp.ToString(System.Globalization.CultureInfo.InvariantCulture),
                timestampText,
                StringComparison.Ordinal
            )
            || !_timestampValidator.IsAccepted(timestamp))
        {
            return false;
        }

        // The epoch, request ID and MAC must each decode to their exact fixed sizes, or the
        // request is rejected.
        if (!Base64Url.TryDecodeFixed(
                getSingleHeader("X-NorvaNo-Channel-Epoch"),
                ExecutorChannelConstants.EpochSize,
                out byte[] receivedEpoch)
            || !Base64Url.TryDecodeFixed(
                getSingleHeader("X-NorvaNo-Channel-Request-Id"),
                ExecutorChannelConstants.NonceSize,
                out byte[] nonce)
            || !Base64Url.TryDecodeFixed(
                getSingleHeader("X-NorvaNo-Channel-Mac"),
                ExecutorChannelConstants.MacSize,
                out byte[] receivedTag))
        {
            return false;
        }

        try
        {
            // Fixed-time comparison, so the time taken does not show how many leading bytes
            // matched.
            if (!CryptographicOperations.FixedTimeEquals(_epoch, receivedEpoch))
            {
                return false;
            }

            // The transcript holds the body length and its SHA-256 hash, not the body itself.
            byte[] bodyHash = SHA256.HashData(body);
            byte[] transcript;
            try
            {
                transcript = ChannelTranscriptEncoder.Encode(new RequestTranscript(
                    _epoch,
                    ChannelRole.Tray,
                    ChannelRole.Supervisor,
                    method,
                    route,
                    "application/json",
                    timestamp,
                    nonce,
                    body.Length,
                    bodyHash
                ));
            }
            finally
            {
                CryptographicOperations.ZeroMemory(bodyHash);
            }

            bool accepted;
            try
            {
                // Because && stops at the first false, a nonce reaches the replay cache only after
                // the tag verifies. A request with a bad MAC therefore never takes up a cache
                // entry.
                accepted = ChannelAuthenticator.VerifyTag(
                    _trayRequestKey,
                    transcript,
                    receivedTag
                )
                    && _replayCache.TryAccept(nonce, timestamp) == ReplayCacheResult.Accepted;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(transcript);
            }

            if (!accepted)
            {
                return false;
            }
            // A copy is needed because the finally block zeroes nonce.
            requestId = nonce.ToArray();
            return true;
        }
        catch (ArgumentException)
        {
            // Any ArgumentException raised inside the try counts as failed authentication rather
            // than an error.
            return false;
        }
        finally
        {
            // Runs on every path once decoding has succeeded, including early returns and
            // exceptions.
            CryptographicOperations.ZeroMemory(receivedEpoch);
            CryptographicOperations.ZeroMemory(nonce);
            CryptographicOperations.ZeroMemory(receivedTag);
        }
    }

    /// <summary>
    /// Builds the response headers. The MAC covers the request ID, status code, a fresh nonce, a
    /// timestamp and a hash of the body.
    /// </summary>
    public IReadOnlyDictionary<string, string> SignResponse(
        byte[] requestId,
        int statusCode,
        ReadOnlySpan<byte> body
    )
    {
        ArgumentNullException.ThrowIfNull(requestId);
        // Unix time in milliseconds, written as invariant-culture digits in the Timestamp header.
        long timestamp = _timeProvider.GetUtcNow().ToUnixTimeMilliseconds();
        // A new random nonce for each response, sent in the Response-Nonce header.
        byte[] responseNonce = RandomNumberGenerator.GetBytes(ExecutorChannelConstants.NonceSize);
        byte[] bodyHash = SHA256.HashData(body);
        try
        {
            byte[] transcript = ChannelTranscriptEncoder.Encode(new ResponseTranscript(
                _epoch,
                ChannelRole.Supervisor,
                ChannelRole.Tray,
                requestId,
                statusCode,
                "application/json",
                timestamp,
                responseNonce,
                body.Length,
                bodyHash
            ));
            try
            {
                byte[] tag = ChannelAuthenticator.CreateTag(
                    _supervisorResponseKey,
                    transcript
                );
                try
                {
                    // Header values are Base64Url strings, so zeroing the byte arrays afterwards
                    // does not change the returned dictionary.
                    return new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["X-NorvaNo-Channel-Version"] = "1",
                        ["X-NorvaNo-Channel-Algorithm"] = "hmac-sha256",
                        ["X-NorvaNo-Channel-Epoch"] = Base64Url.Encode(_epoch),
                        ["X-NorvaNo-Channel-Issuer"] = "supervisor",
                        ["X-NorvaNo-Channel-Audience"] = "tray",
                        ["X-NorvaNo-Channel-Timestamp"] = timestamp.ToString(
                            System.Globalization.CultureInfo.InvariantCulture
                        ),
                        ["X-NorvaNo-Channel-Request-Id"] = Base64Url.Encode(requestId),
                        ["X-NorvaNo-Channel-Response-Nonce"] = Base64Url.Encode(
                            responseNonce
                        ),
                        ["X-NorvaNo-Channel-Mac"] = Base64Url.Encode(tag)
                    };
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(tag);
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(transcript);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(responseNonce);
            CryptographicOperations.ZeroMemory(bodyHash);
        }
    }
}
