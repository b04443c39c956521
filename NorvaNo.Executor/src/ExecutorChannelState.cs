/*
 * Holds the executor's channel keys and epoch, and uses them to authenticate inbound gateway run
 * and supervisor health requests, sign the matching responses, verify and consume capability
 * envelopes, and issue or check audit messages. The constructor copies every key out of an
 * Executor-role bootstrap, so the instance owns those copies until Dispose wipes them.
 * TryAuthenticate decodes and checks the headers, rebuilds a canonical transcript, verifies its
 * HMAC tag and records the request id in a replay cache. It returns an
 * ExecutorAuthenticatedRequest, which AddSignedResponseHeaders later needs to pick the response
 * transcript, key and audience. Separate replay caches keep run and health request ids apart.
 */
using System.Globalization;
using System.Security.Cryptography;
using NorvaNo.ExecutorChannel;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace NorvaNo.Executor;

/// <summary>
/// Owns the same-epoch HMAC keys and bounded ingress defenses for the executor channel.
/// </summary>
internal sealed class ExecutorChannelState : IDisposable
{
    /// <summary>
    /// Copied from the bootstrap and wiped in Dispose; it is bound into every transcript and
    /// compared against each request's epoch header.
    /// </summary>
    private readonly byte[] _epoch;
    private readonly OwnedSecretKey _gatewayRequestKey;
    private readonly OwnedSecretKey _executorResponseKey;
    private readonly OwnedSecretKey _supervisorHealthRequestKey;
    private readonly OwnedSecretKey _executorHealthResponseKey;
    private readonly OwnedSecretKey _capabilityEnvelopeKey;
    private readonly OwnedSecretKey _auditReceiptKey;
    private readonly OwnedSecretKey _auditAcknowledgementKey;
    /// <summary>
    /// Tracks request ids of authenticated run requests; health requests use _healthReplayCache
    /// instead.
    /// </summary>
    private readonly BoundedReplayCache _requestReplayCache;
    private readonly BoundedReplayCache _healthReplayCache;
    /// <summary>
    /// Remembers consumed capability ids up to CapabilityEnvelopeConstants.ConsumptionCacheCapacity
    /// entries.
    /// </summary>
    private readonly CapabilityConsumptionCache _capabilityConsumptionCache;
    private readonly ChannelTimestampValidator _timestampValidator;

    /// <summary>
    /// Throws InvalidDataException for a non-Executor bootstrap or any key set other than exactly
    /// the Executor purposes.
    /// </summary>
    public ExecutorChannelState(
        ChannelBootstrapDocument bootstrap,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(bootstrap);
        if (bootstrap.Role != ChannelRole.Executor)
        {
            throw new InvalidDataException("Executor channel state requires an Executor-role bootstrap.");
        }

        // Matching the count and requiring every Executor purpose leaves no room for an extra or
        // missing purpose.
        var requiredPurposes = ChannelBootstrapDocument.RequiredPurposes(ChannelRole.Executor);
        if (bootstrap.KeyPurposes.Count != requiredPurposes.Length ||
            requiredPurposes.Any(purpose => !bootstrap.KeyPurposes.Contains(purpose)))
        {
            throw new InvalidDataException(
                "Executor channel state requires the exact Executor bootstrap key set.");
        }

        // Copies are held in locals first, so a failure partway through can dispose whatever was
        // already copied.
        byte[]? epoch = null;
        OwnedSecretKey? gatewayRequestKey = null;
        OwnedSecretKey? executorResponseKey = null;
        OwnedSecretKey? supervisorHealthRequestKey = null;
        OwnedSecretKey? executorHealthResponseKey = null;
        OwnedSecretKey? capabilityEnvelopeKey = null;
        OwnedSecretKey? auditReceiptKey = null;
        OwnedSecretKey? auditAcknowledgementKey = null;
        try
        {
            epoch = bootstrap.Epoch.ToArray();
            gatewayRequestKey = bootstrap.CopyKey(ChannelKeyPurpose.GatewayRequest);
            executorResponseKey = bootstrap.CopyKey(ChannelKeyPurpose.ExecutorResponse);
            supervisorHealthRequestKey = bootstrap.CopyKey(ChannelKeyPurpose.SupervisorToExecutorHealthRequest);
            executorHealthResponseKey = bootstrap.CopyKey(ChannelKeyPurpose.ExecutorToSupervisorHealthResponse);
            capabilityEnvelopeKey = bootstrap.CopyKey(ChannelKeyPurpose.CapabilityEnvelopeV1);
            auditReceiptKey = bootstrap.CopyKey(ChannelKeyPurpose.ExecutorAuditReceiptV1);
            auditAcknowledgementKey = bootstrap.CopyKey(
                ChannelKeyPurpose.GatewayAuditAcknowledgementV1);
            Endpoint = bootstrap.Endpoint;
            GatewayPort = bootstrap.GatewayPort;
            TimeProvider = timeProvider ?? TimeProvider.System;
            _requestReplayCache = new BoundedReplayCache(timeProvider);
            _healthReplayCache = new BoundedReplayCache(timeProvider);
            _capabilityConsumptionCache = new CapabilityConsumptionCache(CapabilityEnvelopeConstants.ConsumptionCacheCapacity);
            _timestampValidator = new ChannelTimestampValidator(timeProvider);

            // Fields are assigned only after every copy and cache has been created successfully.
            _epoch = epoch;
            _gatewayRequestKey = gatewayRequestKey;
            _executorResponseKey = executorResponseKey;
            _supervisorHealthRequestKey = supervisorHealthRequestKey;
            _executorHealthResponseKey = executorHealthResponseKey;
            _capabilityEnvelopeKey = capabilityEnvelopeKey;
            _auditReceiptKey = auditReceiptKey;
            _auditAcknowledgementKey = auditAcknowledgementKey;
            // Clearing the locals hands ownership to the fields, so the catch block can no longer
            // dispose keys the instance now owns.
            epoch = null;
            gatewayRequestKey = null;
            executorResponseKey = null;
            supervisorHealthRequestKey = null;
            executorHealthResponseKey = null;
            capabilityEnvelopeKey = null;
            auditReceiptKey = null;
            auditAcknowledgementKey = null;
        }
        catch
        {
            // Any key copied before the failure is disposed and the epoch copy zeroed before the
            // exception is rethrown.
            gatewayRequestKey?.Dispose();
            executorResponseKey?.Dispose();
            supervisorHealthRequestKey?.Dispose();
            executorHealthResponseKey?.Dispose();
            capabilityEnvelopeKey?.Dispose();
            auditReceiptKey?.Dispose();
            auditAcknowledgementKey?.Dispose();
            if (epoch is not null)
            {
                CryptographicOperations.ZeroMemory(epoch);
            }

            throw;
        }
    }

    public ChannelEndpointDescriptor Endpoint { get; }

    public int GatewayPort { get; }

    public TimeProvider TimeProvider { get; }

    /// <summary>
    /// Wraps the field's own array rather than a copy, so after Dispose it reads as zeros.
    /// </summary>
    internal ReadOnlyMemory<byte> Epoch => _epoch;

    /// <summary>
    /// Signs an outgoing audit message with the audit receipt key.
    /// </summary>
    internal byte[] IssueAuditMessage(ExecutionAuditMessageV1 message) =>
        ExecutionAuditProtocolV1.Issue(message, _auditReceiptKey);

    /// <summary>
    /// Checks a gateway acknowledgement against the acknowledgement key, this instance's epoch and
    /// the current Unix time in milliseconds.
    /// </summary>
    internal ExecutionAuditVerificationStatus VerifyAuditAcknowledgement(
        ReadOnlySpan<byte> encoded,
        out ExecutionAuditMessageV1? acknowledgement) =>
        ExecutionAuditProtocolV1.Verify(
            encoded,
            _auditAcknowledgementKey,
            _epoch,
            TimeProvider.GetUtcNow().ToUnixTimeMilliseconds(),
            out acknowledgement);

    /// <summary>
    /// Verifies the envelope signature and epoch, then its time window, but does not consume it;
    /// callers must follow a true result with TryConsumeCapability. On any failure claims is set to
    /// null, so a caller never receives claims that failed either check.
    /// </summary>
    internal bool TryVerifyCapability(
        string encodedEnvelope,
        out CapabilityClaimsV1? claims,
        out CapabilityEnvelopeVerificationStatus envelopeStatus,
        out CapabilityTimeValidationStatus timeStatus)
    {
        envelopeStatus = CapabilityEnvelopeV1.VerifyBase64Url(
            encodedEnvelope,
            _capabilityEnvelopeKey,
            _epoch,
            out claims);
        // timeStatus stays default when the envelope check fails, because the time check never
        // runs.
        timeStatus = default;
        if (envelopeStatus != CapabilityEnvelopeVerificationStatus.Verified ||
            claims is null)
        {
            claims = null;
            return false;
        }

        timeStatus = CapabilityTimeValidator.Validate(
            claims,
            TimeProvider.GetUtcNow().ToUnixTimeMilliseconds());
        if (timeStatus != CapabilityTimeValidationStatus.Valid)
        {
            claims = null;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Records the capability id together with its expiry and the current time; the result reports
    /// whether this id had already been consumed.
    /// </summary>
    internal CapabilityConsumptionResult TryConsumeCapability(CapabilityClaimsV1 claims)
    {
        ArgumentNullException.ThrowIfNull(claims);
        return _capabilityConsumptionCache.TryConsume(
            claims.CapabilityId,
            claims.ExpiresAtUnixMilliseconds,
            TimeProvider.GetUtcNow().ToUnixTimeMilliseconds());
    }

    internal int ConsumedCapabilityCount => _capabilityConsumptionCache.Count;

    /// <summary>
    /// Rejects anything except POST /internal/run from the gateway or GET /internal/health from the
    /// supervisor. Cheap header checks run first, then the epoch comparison, content checks, tag
    /// verification and finally replay recording. Returns false without an exception on every
    /// rejection.
    /// </summary>
    public bool TryAuthenticate(
        HttpRequest request,
        byte[] body,
        out ExecutorAuthenticatedRequest? authenticated)
    {
        authenticated = null;
        var path = request.Path.Value;
        // Any query string is rejected, because the transcript binds only the path.
        if (request.QueryString.HasValue)
        {
            return false;
        }

        var isRun = string.Equals(request.Method, HttpMethods.Post, StringComparison.Ordinal) &&
                    string.Equals(path, "/internal/run", StringComparison.Ordinal);
        var isHealth = string.Equals(request.Method, HttpMethods.Get, StringComparison.Ordinal) &&
                       string.Equals(path, "/internal/health", StringComparison.Ordinal);
        if (!isRun && !isHealth)
        {
            return false;
        }

        var expectedIssuer = isRun ? "gateway" : "supervisor";
        // Each header must appear exactly once. The timestamp is range-checked before any base64
        // decoding, and the epoch, request id and MAC must decode to 16, 32 and 32 bytes.
        if (!HeaderEquals(request.Headers, "X-NorvaNo-Channel-Version", "1") ||
            !HeaderEquals(request.Headers, "X-NorvaNo-Channel-Algorithm", "hmac-sha256") ||
            !HeaderEquals(request.Headers, "X-NorvaNo-Channel-Issuer", expectedIssuer) ||
            !HeaderEquals(request.Headers, "X-NorvaNo-Channel-Audience", "executor") ||
            !TryReadInt64(request.Headers, "X-NorvaNo-Channel-Timestamp", out var timestamp) ||
            !_timestampValidator.IsAccepted(timestamp) ||
            !TryReadFixed(request.Headers, "X-NorvaNo-Channel-Epoch", 16, out var epoch) ||
            !TryReadFixed(request.Headers, "X-NorvaNo-Channel-Request-Id", 32, out var requestId) ||
            !TryReadFixed(request.Headers, "X-NorvaNo-Channel-Mac", 32, out var mac))
        {
            return false;
        }

        try
        {
            // Constant-time comparison, so timing does not reveal how many leading epoch bytes
            // matched.
            if (!CryptographicOperations.FixedTimeEquals(_epoch, epoch))
            {
                return false;
            }

            byte[] canonical;
            OwnedSecretKey key;
            BoundedReplayCache replayCache;
            if (isRun)
            {
                // Exact ordinal match, so a value such as "application/json; charset=utf-8" is
                // rejected.
                if (!string.Equals(
                        request.ContentType,
                        "application/json",
                        StringComparison.Ordinal))
                {
                    return false;
                }

                // The transcript binds the body through its length and SHA-256 hash rather than
                // the raw bytes; the hash is wiped once it has been encoded.
                var bodyHash = SHA256.HashData(body);
                try
                {
                    canonical = ChannelTranscriptEncoder.Encode(new RequestTranscript(
                        _epoch,
                        ChannelRole.Gateway,
                        ChannelRole.Executor,
                        HttpMethods.Post,
                        "/internal/run",
                        "application/json",
                        timestamp,
                        requestId,
                        body.Length,
                        bodyHash));
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(bodyHash);
                }

                key = _gatewayRequestKey;
                replayCache = _requestReplayCache;
            }
            else
            {
                // Health requests must have an empty body, since their transcript has no body
                // fields.
                if (body.Length != 0)
                {
                    return false;
                }

                canonical = ChannelTranscriptEncoder.Encode(new HealthRequestTranscript(
                    _epoch,
                    ChannelRole.Supervisor,
                    ChannelRole.Executor,
                    HttpMethods.Get,
                    "/internal/health",
                    timestamp,
                    requestId));
                key = _supervisorHealthRequestKey;
                replayCache = _healthReplayCache;
            }

            try
            {
                // Short-circuiting means a request with a bad tag never reaches the replay cache,
                // so only authenticated request ids take up cache slots. A replayed id with a
                // valid tag is still rejected.
                if (!ChannelAuthenticator.VerifyTag(key, canonical, mac) ||
                    replayCache.TryAccept(requestId, timestamp) != ReplayCacheResult.Accepted)
                {
                    return false;
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(canonical);
            }

            // The request id is copied because the decoded array is zeroed in the finally block
            // below.
            authenticated = new ExecutorAuthenticatedRequest(
                isRun ? ExecutorAuthenticatedRequestKind.Run : ExecutorAuthenticatedRequestKind.Health,
                requestId.ToArray(),
                body);
            body = [];
            return true;
        }
        finally
        {
            // Wipes the decoded header bytes on every exit path from this point on, success
            // included.
            CryptographicOperations.ZeroMemory(epoch);
            CryptographicOperations.ZeroMemory(requestId);
            CryptographicOperations.ZeroMemory(mac);
        }
    }

    /// <summary>
    /// Call only with an ExecutorAuthenticatedRequest from TryAuthenticate. The tag covers
    /// statusCode, mediaType and the body's length and hash, so the response actually written must
    /// use exactly these values. Run responses go to the gateway with the executor response key;
    /// health responses go to the supervisor with the health response key.
    /// </summary>
    public void AddSignedResponseHeaders(
        HttpResponse response,
        ExecutorAuthenticatedRequest request,
        int statusCode,
        string? mediaType,
        ReadOnlySpan<byte> body)
    {
        var timestamp = TimeProvider.GetUtcNow().ToUnixTimeMilliseconds();
        // A fresh 32-byte random nonce goes into every response, so two responses with the same
        // request id, status and body still get different tags.
        var responseNonce = RandomNumberGenerator.GetBytes(32);
        var bodyHash = SHA256.HashData(body);
        byte[] canonical;
        OwnedSecretKey key;
        try
        {
            if (request.Kind == ExecutorAuthenticatedRequestKind.Run)
            {
                canonical = ChannelTranscriptEncoder.Encode(new ResponseTranscript(
                    _epoch,
                    ChannelRole.Executor,
                    ChannelRole.Gateway,
                    request.RequestId,
                    statusCode,
                    mediaType ?? "application/json",
                    timestamp,
                    responseNonce,
                    body.Length,
                    bodyHash));
                key = _executorResponseKey;
            }
            else
            {
                canonical = ChannelTranscriptEncoder.Encode(new HealthResponseTranscript(
                    _epoch,
                    ChannelRole.Executor,
                    ChannelRole.Supervisor,
                    request.RequestId,
                    statusCode,
                    timestamp,
                    responseNonce,
                    body.Length,
                    bodyHash));
                key = _executorHealthResponseKey;
            }

            try
            {
                var tag = ChannelAuthenticator.CreateTag(key, canonical);
                try
                {
                    // Header names and fixed values mirror those TryAuthenticate checks on
                    // requests. The Response-Nonce header is added so the peer can rebuild the
                    // transcript.
                    response.Headers["X-NorvaNo-Channel-Version"] = "1";
                    response.Headers["X-NorvaNo-Channel-Algorithm"] = "hmac-sha256";
                    response.Headers["X-NorvaNo-Channel-Epoch"] = Base64Url.Encode(_epoch);
                    response.Headers["X-NorvaNo-Channel-Issuer"] = "executor";
                    response.Headers["X-NorvaNo-Channel-Audience"] =
                        request.Kind == ExecutorAuthenticatedRequestKind.Run ? "gateway" : "supervisor";
                    response.Headers["X-NorvaNo-Channel-Timestamp"] =
                        timestamp.ToString(CultureInfo.InvariantCulture);
                    response.Headers["X-NorvaNo-Channel-Request-Id"] = Base64Url.Encode(request.RequestId);
                    response.Headers["X-NorvaNo-Channel-Response-Nonce"] = Base64Url.Encode(responseNonce);
                    response.Headers["X-NorvaNo-Channel-Mac"] = Base64Url.Encode(tag);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(tag);
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(canonical);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(responseNonce);
            CryptographicOperations.ZeroMemory(bodyHash);
        }
    }

    /// <summary>
    /// Disposes all seven keys and zeroes the epoch; the instance must not be used afterwards.
    /// </summary>
    public void Dispose()
    {
        _gatewayRequestKey.Dispose();
        _executorResponseKey.Dispose();
        _supervisorHealthRequestKey.Dispose();
        _executorHealthResponseKey.Dispose();
        _capabilityEnvelopeKey.Dispose();
        _auditReceiptKey.Dispose();
        _auditAcknowledgementKey.Dispose();
        CryptographicOperations.ZeroMemory(_epoch);
    }

    private static bool HeaderEquals(IHeaderDictionary headers, string name, string expected) =>
        TryGetSingle(headers, name, out var value) &&
        string.Equals(value, expected, StringComparison.Ordinal);

    /// <summary>
    /// NumberStyles.None allows only digits, and the round-trip comparison rejects leading zeros.
    /// For example, "0123" parses to 123, which prints as "123" and so fails, while "+5" and " 5"
    /// fail to parse at all.
    /// </summary>
    private static bool TryReadInt64(IHeaderDictionary headers, string name, out long value)
    {
        value = 0;
        return TryGetSingle(headers, name, out var text) &&
               long.TryParse(
                   text,
                   NumberStyles.None,
                   CultureInfo.InvariantCulture,
                   out value) &&
               string.Equals(
                   value.ToString(CultureInfo.InvariantCulture),
                   text,
                   StringComparison.Ordinal);
    }

    /// <summary>
    /// value is an empty array whenever the header is missing, repeated or fails to decode.
    /// </summary>
    private static bool TryReadFixed(
        IHeaderDictionary headers,
        string name,
        int size,
        out byte[] value)
    {
        value = [];
        return TryGetSingle(headers, name, out var text) &&
               Base64Url.TryDecodeFixed(text, size, out value);
    }

    private static bool TryGetSingle(
        IHeaderDictionary headers,
        string name,
        out string? value)
    {
        value = null;
        // A header that is absent or repeated (Count other than 1) is rejected, so a second copy
        // of a header cannot introduce an alternative value.
        if (!headers.TryGetValue(name, out StringValues values) ||
            values.Count != 1)
        {
            return false;
        }

        value = values[0];
        return value is not null;
    }
}
