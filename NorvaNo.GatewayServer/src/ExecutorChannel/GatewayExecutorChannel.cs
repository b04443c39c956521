/*
 * Holds one boot's channel material and performs every cryptographic step of the gateway's
 * exchanges with the executor. SignRunRequest and VerifyRunResponse bracket each run call, and the
 * request id returned by the first must be passed to the second for the same exchange. Issue
 * produces capability envelopes, and VerifyReceipt and Acknowledge handle the audit receipt
 * protocol. The constructor copies the epoch and five keys out of the bootstrap document, and
 * Dispose zeroes or disposes them.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using NorvaNo.ExecutorChannel;
using NorvaNo.GatewayServer.Security;

namespace NorvaNo.GatewayServer.ExecutorChannel;

/// <summary>
/// The gateway's side of the executor channel, copied from the supervisor's bootstrap: the executor
/// endpoint, the epoch and the keys that sign run requests (GatewayRequest), verify the executor's
/// replies (ExecutorResponse), mint capability envelopes (CapabilityEnvelopeV1), verify audit
/// receipts (ExecutorAuditReceiptV1) and sign their acknowledgements (GatewayAuditAcknowledgementV1).
/// </summary>
public sealed class GatewayExecutorChannel : IDisposable
{
    /// <summary>
    /// The request transcript always names POST, RunRoute and RunMediaType rather than reading them
    /// from the message being signed.
    /// </summary>
    public const string RunRoute = "/internal/run";
    public const string RunMediaType = "application/json";

    private readonly byte[] _epoch;
    private readonly OwnedSecretKey _requestKey;
    private readonly OwnedSecretKey _responseKey;
    private readonly OwnedSecretKey _capabilityKey;
    private readonly OwnedSecretKey _receiptKey;
    private readonly OwnedSecretKey _acknowledgementKey;
    /// <summary>
    /// One validator is shared by every VerifyRunResponse call on this channel.
    /// </summary>
    private readonly ChannelTimestampValidator _timestampValidator = new();

    public GatewayExecutorChannel(ChannelBootstrapDocument bootstrap)
    {
        Endpoint = bootstrap.Endpoint;
        // ToArray makes a private copy, so Dispose zeroes this copy and not the bootstrap's bytes.
        _epoch = bootstrap.Epoch.ToArray();
        _requestKey = bootstrap.CopyKey(ChannelKeyPurpose.GatewayRequest);
        _responseKey = bootstrap.CopyKey(ChannelKeyPurpose.ExecutorResponse);
        _capabilityKey = bootstrap.CopyKey(ChannelKeyPurpose.CapabilityEnvelopeV1);
        _receiptKey = bootstrap.CopyKey(ChannelKeyPurpose.ExecutorAuditReceiptV1);
        _acknowledgementKey = bootstrap.CopyKey(ChannelKeyPurpose.GatewayAuditAcknowledgementV1);
    }

    public ChannelEndpointDescriptor Endpoint { get; }

    public ReadOnlySpan<byte> Epoch => _epoch;

    /// <summary>The boot epoch as recorded in audit rows.</summary>
    public string BootEpoch => Convert.ToHexStringLower(_epoch);

    public IssuedCapabilityEnvelope Issue(CapabilityClaimsV1 claims) =>
        new(claims, CapabilityEnvelopeV1.IssueBase64Url(claims, _capabilityKey));

    /// <summary>Adds the X-NorvaNo-Channel-* headers over the run request's transcript; returns the request id.</summary>
    public byte[] SignRunRequest(HttpRequestMessage request, byte[] body)
    {
        // A fresh 32-byte request id ties the reply to this request. VerifyRunResponse requires
        // the executor to echo it, and the id is also part of the response transcript.
        var requestId = RandomNumberGenerator.GetBytes(32);
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var transcript = ChannelTranscriptEncoder.Encode(new RequestTranscript(
            _epoch, ChannelRole.Gateway, ChannelRole.Executor, HttpMethod.Post.Method, RunRoute, RunMediaType,
            timestamp, requestId, body.Length, SHA256.HashData(body)));
        // The MAC covers the epoch, roles, method, route, media type, timestamp, request id, and
        // body length and hash. The headers below carry the epoch and request id in base64url and
        // the timestamp in invariant decimal.
        var mac = ChannelAuthenticator.CreateTag(_requestKey, transcript);
        request.Headers.Add(ChannelHeaderNames.Version, ChannelHeaderNames.VersionValue);
        request.Headers.Add(ChannelHeaderNames.Algorithm, ChannelHeaderNames.AlgorithmValue);
        request.Headers.Add(ChannelHeaderNames.Epoch, Base64Url.Encode(_epoch));
        request.Headers.Add(ChannelHeaderNames.Issuer, ChannelHeaderNames.GatewayRoleValue);
        request.Headers.Add(ChannelHeaderNames.Audience, ChannelHeaderNames.ExecutorRoleValue);
        request.Headers.Add(ChannelHeaderNames.Timestamp, timestamp.ToString(CultureInfo.InvariantCulture));
        request.Headers.Add(ChannelHeaderNames.RequestId, Base64Url.Encode(requestId));
        request.Headers.Add(ChannelHeaderNames.Mac, Base64Url.Encode(mac));
        // The MAC buffer is zeroed once it has been encoded into the header.
        CryptographicOperations.ZeroMemory(mac);
        return requestId;
    }

    /// <summary>True when the executor's reply headers carry a valid MAC over this reply to this request.</summary>
    public bool VerifyRunResponse(HttpResponseMessage response, byte[] requestId, byte[] body)
    {
        var headers = response.Headers;
        // Checks run in order and stop at the first failure, and every header must appear exactly
        // once. The timestamp parses with NumberStyles.None, so a sign, spaces or separators
        // reject it. Epoch, request id, nonce and MAC must decode to their exact sizes, and the
        // epoch and the echoed request id are compared in fixed time.
        if (!HeaderEquals(headers, ChannelHeaderNames.Version, ChannelHeaderNames.VersionValue) ||
            !HeaderEquals(headers, ChannelHeaderNames.Algorithm, ChannelHeaderNames.AlgorithmValue) ||
            !HeaderEquals(headers, ChannelHeaderNames.Issuer, ChannelHeaderNames.ExecutorRoleValue) ||
            !HeaderEquals(headers, ChannelHeaderNames.Audience, ChannelHeaderNames.GatewayRoleValue) ||
            !TryGetSingle(headers, ChannelHeaderNames.Timestamp, out var timestampText) ||
            !long.TryParse(timestampText, NumberStyles.None, CultureInfo.InvariantCulture, out var timestamp) ||
            !_timestampValidator.IsAccepted(timestamp) ||
            !TryGetSingle(headers, ChannelHeaderNames.Epoch, out var epochText) ||
            !Base64Url.TryDecodeFixed(epochText, ExecutorChannelConstants.EpochSize, out var epoch) ||
            !CryptographicOperations.FixedTimeEquals(epoch, _epoch) ||
            !TryGetSingle(headers, ChannelHeaderNames.RequestId, out var requestIdText) ||
            !Base64Url.TryDecodeFixed(requestIdText, 32, out var echoedRequestId) ||
            !CryptographicOperations.FixedTimeEquals(echoedRequestId, requestId) ||
            !TryGetSingle(headers, ChannelHeaderNames.ResponseNonce, out var nonceText) ||
            !Base64Url.TryDecodeFixed(nonceText, 32, out var nonce) ||
            !TryGetSingle(headers, ChannelHeaderNames.Mac, out var macText) ||
            !Base64Url.TryDecodeFixed(macText, 32, out var mac))
        {
            return false;
        }

        // The transcript uses the local epoch and request id plus the reply's actual status code,
        // content type and body. The content type defaults to RunMediaType when absent. A reply
        // whose status, content type or body differs from what was tagged therefore fails.
        var transcript = ChannelTranscriptEncoder.Encode(new ResponseTranscript(
            _epoch, ChannelRole.Executor, ChannelRole.Gateway, requestId, (int)response.StatusCode,
            response.Content.Headers.ContentType?.MediaType ?? RunMediaType, timestamp, nonce,
            body.Length, SHA256.HashData(body)));
        return ChannelAuthenticator.VerifyTag(_responseKey, transcript, mac);
    }

    /// <summary>
    /// Verifies against the receipt key, this channel's epoch and the current Unix time in
    /// milliseconds.
    /// </summary>
    public ExecutionAuditVerificationStatus VerifyReceipt(byte[] encoded, out ExecutionAuditMessageV1? receipt) =>
        ExecutionAuditProtocolV1.Verify(encoded, _receiptKey, _epoch, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), out receipt);

    /// <summary>The signed acknowledgement of one receipt, chained to its digest and naming the audit event that holds it.</summary>
    public byte[] Acknowledge(
        ExecutionAuditMessageKind kind,
        byte[] receiptDigest,
        ExecutionAuditAcknowledgementDisposition disposition,
        string eventId,
        string eventHash,
        long eventSequence,
        DateTimeOffset committedAt)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Kind is always Acknowledgement, with a new receipt id and an expiry of the maximum proof
        // lifetime from now. The epoch is copied so the message does not share the array that
        // Dispose zeroes.
        return ExecutionAuditProtocolV1.Issue(new ExecutionAuditMessageV1
        {
            Kind = ExecutionAuditMessageKind.Acknowledgement,
            Epoch = _epoch.ToArray(),
            IssuedAtUnixMilliseconds = now,
            ExpiresAtUnixMilliseconds = now + ExecutionAuditProtocolConstants.MaximumProofLifetimeMilliseconds,
            ReceiptId = ExecutionAuditMessageV1.CreateReceiptId(),
            AcknowledgedKind = kind,
            PriorDigest = receiptDigest,
            Disposition = disposition,
            EventId = eventId,
            EventHash = eventHash,
            EventSequence = eventSequence,
            CommittedAtUnixMilliseconds = committedAt.ToUnixTimeMilliseconds()
        }, _acknowledgementKey);
    }

    /// <summary>
    /// After this, all five keys are disposed and Epoch and BootEpoch read zeros.
    /// </summary>
    public void Dispose()
    {
        _requestKey.Dispose();
        _responseKey.Dispose();
        _capabilityKey.Dispose();
        _receiptKey.Dispose();
        _acknowledgementKey.Dispose();
        CryptographicOperations.ZeroMemory(_epoch);
    }

    private static bool HeaderEquals(HttpResponseHeaders headers, string name, string expected) =>
        TryGetSingle(headers, name, out var value) && string.Equals(value, expected, StringComparison.Ordinal);

    /// <summary>
    /// An absent header, or one with zero or several values, fails, so a repeated header cannot
    /// satisfy a check.
    /// </summary>
    private static bool TryGetSingle(HttpResponseHeaders headers, string name, out string? value)
    {
        value = null;
        if (!headers.TryGetValues(name, out var values)) return false;
        var list = values.ToList();
        if (list.Count != 1) return false;
        value = list[0];
        return true;
    }
}
