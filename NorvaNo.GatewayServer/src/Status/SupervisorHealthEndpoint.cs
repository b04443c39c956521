/*
 * Authenticates the supervisor's health request and answers it with a signed reply. HandleAsync
 * first checks the headers, timestamp and epoch, which is cheap. It then rebuilds the request
 * transcript, verifies its MAC with the request key and records the request id in a replay cache.
 * Only a request that passes all three steps gets 200, and a tag under the response key binds its
 * reply headers and body. Both keys are owned copies that Dispose releases.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Primitives;
using NorvaNo.ExecutorChannel;

namespace NorvaNo.GatewayServer.Status;

/// <summary>
/// The supervisor's signed health probe, GET /internal/health on the loopback port: the request
/// carries the X-NorvaNo-Channel-* headers MACed with the SupervisorToGatewayHealthRequest key
/// (issuer "supervisor", audience "gateway"); the reply is MACed with the
/// GatewayToSupervisorHealthResponse key, as the executor answers its own health probe.
/// </summary>
public sealed class SupervisorHealthEndpoint : IDisposable
{
    /// <summary>
    /// The transcript is built from this constant, not from the actual request path, so the MAC
    /// binds the request to this route.
    /// </summary>
    public const string Route = "/internal/health";

    private readonly byte[] _epoch;
    private readonly OwnedSecretKey _requestKey;
    private readonly OwnedSecretKey _responseKey;
    private readonly ChannelTimestampValidator _timestampValidator = new();
    /// <summary>
    /// The timestamp validator and replay cache belong to this instance, so replay protection
    /// covers only requests served by the same instance.
    /// </summary>
    private readonly BoundedReplayCache _replayCache = new();

    public SupervisorHealthEndpoint(ChannelBootstrapDocument bootstrap)
    {
        _epoch = bootstrap.Epoch.ToArray();
        _requestKey = bootstrap.CopyKey(ChannelKeyPurpose.SupervisorToGatewayHealthRequest);
        _responseKey = bootstrap.CopyKey(ChannelKeyPurpose.GatewayToSupervisorHealthResponse);
    }

    public async Task HandleAsync(HttpContext context)
    {
        var headers = context.Request.Headers;
        // Any of these gives 401 before any MAC work: a query string, or a header that is missing,
        // repeated or unexpected. The same goes for a timestamp with a sign, whitespace or
        // non-digits (NumberStyles.None), a timestamp outside the accepted window, or a field that
        // does not decode to its fixed size. The epoch compare runs in constant time.
        if (context.Request.QueryString.HasValue ||
            !HeaderEquals(headers, ChannelHeaderNames.Version, ChannelHeaderNames.VersionValue) ||
            !HeaderEquals(headers, ChannelHeaderNames.Algorithm, ChannelHeaderNames.AlgorithmValue) ||
            !HeaderEquals(headers, ChannelHeaderNames.Issuer, ChannelHeaderNames.SupervisorRoleValue) ||
            !HeaderEquals(headers, ChannelHeaderNames.Audience, ChannelHeaderNames.GatewayRoleValue) ||
            !TryGetSingle(headers, ChannelHeaderNames.Timestamp, out var timestampText) ||
            !long.TryParse(timestampText, NumberStyles.None, CultureInfo.InvariantCulture, out var timestamp) ||
            !_timestampValidator.IsAccepted(timestamp) ||
            !TryReadFixed(headers, ChannelHeaderNames.Epoch, ExecutorChannelConstants.EpochSize, out var epoch) ||
            !TryReadFixed(headers, ChannelHeaderNames.RequestId, 32, out var requestId) ||
            !TryReadFixed(headers, ChannelHeaderNames.Mac, 32, out var mac) ||
            !CryptographicOperations.FixedTimeEquals(_epoch, epoch))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }

        var canonical = ChannelTranscriptEncoder.Encode(new HealthRequestTranscript(
            _epoch, ChannelRole.Supervisor, ChannelRole.Gateway, HttpMethods.Get, Route, timestamp, requestId));
        // The replay cache sees the request id only after the tag verifies, so requests with a bad
        // tag never reach it. A repeated id with a valid tag is refused.
        if (!ChannelAuthenticator.VerifyTag(_requestKey, canonical, mac) ||
            _replayCache.TryAccept(requestId, timestamp) != ReplayCacheResult.Accepted)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }

        var body = JsonSerializer.SerializeToUtf8Bytes(new { status = "healthy" });
        var responseTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var responseNonce = RandomNumberGenerator.GetBytes(32);
        // The tag covers the echoed request id, status 200, the timestamp, a fresh 32-byte nonce,
        // and the body's length and SHA-256. This lets the supervisor tie the reply to its request
        // and detect a changed body.
        var tag = ChannelAuthenticator.CreateTag(_responseKey, ChannelTranscriptEncoder.Encode(new HealthResponseTranscript(
            _epoch, ChannelRole.Gateway, ChannelRole.Supervisor, requestId, StatusCodes.Status200OK,
            responseTimestamp, responseNonce, body.Length, SHA256.HashData(body))));
        var response = context.Response;
        response.Headers[ChannelHeaderNames.Version] = ChannelHeaderNames.VersionValue;
        response.Headers[ChannelHeaderNames.Algorithm] = ChannelHeaderNames.AlgorithmValue;
        response.Headers[ChannelHeaderNames.Epoch] = Base64Url.Encode(_epoch);
        response.Headers[ChannelHeaderNames.Issuer] = ChannelHeaderNames.GatewayRoleValue;
        response.Headers[ChannelHeaderNames.Audience] = ChannelHeaderNames.SupervisorRoleValue;
        response.Headers[ChannelHeaderNames.Timestamp] = responseTimestamp.ToString(CultureInfo.InvariantCulture);
        response.Headers[ChannelHeaderNames.RequestId] = Base64Url.Encode(requestId);
        response.Headers[ChannelHeaderNames.ResponseNonce] = Base64Url.Encode(responseNonce);
        response.Headers[ChannelHeaderNames.Mac] = Base64Url.Encode(tag);
        response.StatusCode = StatusCodes.Status200OK;
        response.ContentType = "application/json";
        response.ContentLength = body.Length;
        await response.Body.WriteAsync(body, context.RequestAborted).ConfigureAwait(false);
    }

    private static bool HeaderEquals(IHeaderDictionary headers, string name, string expected) =>
        TryGetSingle(headers, name, out var value) && string.Equals(value, expected, StringComparison.Ordinal);

    private static bool TryReadFixed(IHeaderDictionary headers, string name, int size, out byte[] value)
    {
        // The out parameter must be assigned even when the header is missing and decoding never
        // runs.
        value = [];
        return TryGetSingle(headers, name, out var text) && Base64Url.TryDecodeFixed(text, size, out value);
    }

    private static bool TryGetSingle(IHeaderDictionary headers, string name, out string? value)
    {
        value = null;
        // A header sent more than once counts as missing, and so does an empty value.
        if (!headers.TryGetValue(name, out StringValues values) || values.Count != 1)
        {
            return false;
        }

        value = values[0];
        return !string.IsNullOrEmpty(value);
    }

    public void Dispose()
    {
        _requestKey.Dispose();
        _responseKey.Dispose();
    }
}
