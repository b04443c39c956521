/*
 * Builds execution-audit messages, has the channel sign them, and posts them to the gateway's
 * audit route over loopback. Every public commit shares CommitAsync, which returns the
 * acknowledgement's digest only if the response verifies, names the same kind, is Committed or
 * Duplicate, and chains to this receipt's digest. The receipts form a chain. An accepted attempt
 * chains to the capability envelope's digest, and a terminal result chains to that attempt's
 * acknowledgement digest. CommitAcceptedAttemptAsync must therefore succeed before
 * CommitTerminalAsync can be called for the same action. Failures are logged and returned as null
 * or false, never thrown.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using NorvaNo.ExecutorChannel;

namespace NorvaNo.Executor;

/// <summary>
/// Sends signed execution-audit receipts to the gateway on loopback at the bootstrap's gateway
/// port and accepts a receipt as committed only when the gateway's signed acknowledgement
/// verifies, acknowledges that kind and chains to that exact receipt's digest.
/// </summary>
internal sealed class ExecutorAuditClient : IExecutorAuditClient, IDisposable
{
    /// <summary>
    /// Relative to the client's BaseAddress.
    /// </summary>
    internal const string AuditRoute = "/internal/executor/audit";
    internal const string MediaType = "application/octet-stream";
    /// <summary>
    /// Each receipt expires this long after it is issued, whatever its kind.
    /// </summary>
    private const long ReceiptLifetimeMilliseconds = ExecutionAuditProtocolConstants.MaximumProofLifetimeMilliseconds;

    private readonly ExecutorChannelState _channel;
    private readonly ILogger<ExecutorAuditClient> _logger;
    private readonly HttpClient _httpClient;

    public ExecutorAuditClient(ExecutorChannelState channel, ILogger<ExecutorAuditClient> logger)
    {
        _channel = channel;
        _logger = logger;
        // With no proxy and no redirects, posts go straight to the loopback port. A 3xx is not
        // followed and counts as not acknowledged.
        _httpClient = new HttpClient(new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false })
        {
            // The gateway port comes from the channel state; the scheme is plain HTTP.
            BaseAddress = new Uri($"http://localhost:{channel.GatewayPort}"),
            Timeout = TimeSpan.FromSeconds(10)
        };
    }

    public async Task<AcceptedExecutionAudit?> CommitAcceptedAttemptAsync(
        CapabilityClaimsV1 claims,
        string encodedCapabilityEnvelope,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(claims);
        // An undecodable or oversized envelope returns null before anything is issued or posted.
        if (!Base64Url.TryDecode(encodedCapabilityEnvelope, CapabilityEnvelopeConstants.MaximumEnvelopeBytes, out var envelope))
        {
            return null;
        }
        byte[] envelopeDigest;
        try
        {
            envelopeDigest = ExecutionAuditProtocolV1.ComputeDigest(envelope);
        }
        finally
        {
            // The decoded envelope is zeroed even if hashing throws; only its digest is kept.
            CryptographicOperations.ZeroMemory(envelope);
        }

        var now = Now();
        // The terminal deadline is fixed here and handed back so the terminal result can be held
        // to it.
        var deadline = now + ExecutionAuditProtocolConstants.MaximumTerminalHorizonMilliseconds;
        var acknowledgementDigest = await CommitAsync(new ExecutionAuditMessageV1
        {
            Kind = ExecutionAuditMessageKind.AcceptedAttempt,
            Epoch = _channel.Epoch.ToArray(),
            IssuedAtUnixMilliseconds = now,
            ExpiresAtUnixMilliseconds = now + ReceiptLifetimeMilliseconds,
            ReceiptId = ExecutionAuditMessageV1.CreateReceiptId(),
            CapabilityId = claims.CapabilityId.ToArray(),
            CorrelationId = claims.CorrelationId,
            CanonicalActionHash = claims.CanonicalActionHash.ToArray(),
            Tool = claims.Tool,
            Action = claims.Action,
            PriorDigest = envelopeDigest,
            TerminalDeadlineUnixMilliseconds = deadline
        }, cancellationToken).ConfigureAwait(false);
        // An unacknowledged attempt yields null, so no AcceptedExecutionAudit exists to chain a
        // terminal result to.
        return acknowledgementDigest is null ? null : new AcceptedExecutionAudit(deadline, acknowledgementDigest);
    }

    public async Task<bool> CommitTerminalAsync(
        CapabilityClaimsV1 claims,
        AcceptedExecutionAudit accepted,
        ExecutionTerminalOutcome outcome,
        ExecutionAuditReason reason,
        long durationMilliseconds,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(claims);
        ArgumentNullException.ThrowIfNull(accepted);
        var now = Now();
        // PriorDigest is the accepted attempt's acknowledgement digest, which links the terminal
        // receipt to that exact acknowledgement.
        var acknowledgementDigest = await CommitAsync(new ExecutionAuditMessageV1
        {
            Kind = ExecutionAuditMessageKind.TerminalResult,
            Epoch = _channel.Epoch.ToArray(),
            IssuedAtUnixMilliseconds = now,
            ExpiresAtUnixMilliseconds = now + ReceiptLifetimeMilliseconds,
            ReceiptId = ExecutionAuditMessageV1.CreateReceiptId(),
            CapabilityId = claims.CapabilityId.ToArray(),
            CorrelationId = claims.CorrelationId,
            CanonicalActionHash = claims.CanonicalActionHash.ToArray(),
            Tool = claims.Tool,
            Action = claims.Action,
            PriorDigest = accepted.AcknowledgementDigest.ToArray(),
            Outcome = outcome,
            Reason = reason,
            DurationMilliseconds = durationMilliseconds
        }, cancellationToken).ConfigureAwait(false);
        // True only when the gateway acknowledged and everything verified.
        return acknowledgementDigest is not null;
    }

    /// <summary>
    /// The outcome is discarded. Claims may be null when validation failed before any were known;
    /// then the capability fields are null and Tool and Action take their defaults.
    /// </summary>
    public async Task TryCommitValidationFailureAsync(
        ExecutionAuditReason reason,
        CapabilityClaimsV1? claims,
        CancellationToken cancellationToken)
    {
        var now = Now();
        await CommitAsync(new ExecutionAuditMessageV1
        {
            Kind = ExecutionAuditMessageKind.ValidationFailure,
            Epoch = _channel.Epoch.ToArray(),
            IssuedAtUnixMilliseconds = now,
            ExpiresAtUnixMilliseconds = now + ReceiptLifetimeMilliseconds,
            ReceiptId = ExecutionAuditMessageV1.CreateReceiptId(),
            CapabilityId = claims?.CapabilityId.ToArray(),
            CorrelationId = claims?.CorrelationId,
            CanonicalActionHash = claims?.CanonicalActionHash.ToArray(),
            Tool = claims?.Tool ?? default,
            Action = claims?.Action ?? default,
            Reason = reason
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reports how many direct rejections for one reason fell in the bucket starting at the given
    /// time, and carries no capability fields.
    /// </summary>
    public async Task<bool> CommitDirectRejectionSummaryAsync(
        ExecutionAuditReason reason,
        long bucketStartUnixMilliseconds,
        uint count,
        CancellationToken cancellationToken)
    {
        var now = Now();
        return await CommitAsync(new ExecutionAuditMessageV1
        {
            Kind = ExecutionAuditMessageKind.DirectRejectionSummary,
            Epoch = _channel.Epoch.ToArray(),
            IssuedAtUnixMilliseconds = now,
            ExpiresAtUnixMilliseconds = now + ReceiptLifetimeMilliseconds,
            ReceiptId = ExecutionAuditMessageV1.CreateReceiptId(),
            BucketStartUnixMilliseconds = bucketStartUnixMilliseconds,
            Reason = reason,
            Count = count
        }, cancellationToken).ConfigureAwait(false) is not null;
    }

    public void Dispose() => _httpClient.Dispose();

    /// <summary>
    /// Every timestamp and deadline comes from the channel's TimeProvider.
    /// </summary>
    private long Now() => _channel.TimeProvider.GetUtcNow().ToUnixTimeMilliseconds();

    /// <summary>
    /// Returns the acknowledgement's digest once the gateway has committed the receipt (or already
    /// holds it), or null when the gateway is unreachable, refuses it, or answers with anything that
    /// does not verify.
    /// </summary>
    private async Task<byte[]?> CommitAsync(ExecutionAuditMessageV1 message, CancellationToken cancellationToken)
    {
        byte[] receipt;
        try
        {
            // An ArgumentException or InvalidOperationException while issuing returns null without
            // any network call.
            receipt = _channel.IssueAuditMessage(message);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            _logger.LogWarning("Executor audit receipt {Kind} could not be issued.", message.Kind);
            return null;
        }

        // Hashed before posting, so the acknowledgement's PriorDigest can be matched to this exact
        // receipt.
        var receiptDigest = ExecutionAuditProtocolV1.ComputeDigest(receipt);
        try
        {
            using var content = new ByteArrayContent(receipt);
            content.Headers.ContentType = new MediaTypeHeaderValue(MediaType);
            using var response = await _httpClient.PostAsync(AuditRoute, content, cancellationToken).ConfigureAwait(false);
            // A non-success status is refused. So is a missing length or a length outside 1 to
            // MaximumAuditMessageSize, which rules out unsized or oversized bodies before reading.
            if (!response.IsSuccessStatusCode ||
                response.Content.Headers.ContentLength is not (> 0 and <= ExecutorChannelConstants.MaximumAuditMessageSize))
            {
                _logger.LogWarning("Executor audit receipt {Kind} was not acknowledged ({StatusCode}).", message.Kind, (int)response.StatusCode);
                return null;
            }
            var encoded = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            var status = _channel.VerifyAuditAcknowledgement(encoded, out var acknowledgement);
            // Duplicate is accepted with Committed, so resending a receipt the gateway already
            // holds still counts. The digest comparison runs in fixed time.
            if (status != ExecutionAuditVerificationStatus.Verified ||
                acknowledgement is null ||
                acknowledgement.AcknowledgedKind != message.Kind ||
                acknowledgement.Disposition is not (ExecutionAuditAcknowledgementDisposition.Committed or ExecutionAuditAcknowledgementDisposition.Duplicate) ||
                !CryptographicOperations.FixedTimeEquals(acknowledgement.PriorDigest, receiptDigest))
            {
                _logger.LogWarning("Executor audit acknowledgement for {Kind} was refused ({Status}).", message.Kind, status);
                return null;
            }
            // The digest of the whole encoded acknowledgement is what the next receipt in the
            // chain uses as its PriorDigest.
            return ExecutionAuditProtocolV1.ComputeDigest(encoded);
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or IOException)
        {
            _logger.LogWarning("Executor audit receipt {Kind} could not reach the gateway.", message.Kind);
            return null;
        }
        finally
        {
            // The receipt and its digest are zeroed on every path; the returned digest is a
            // separate array.
            CryptographicOperations.ZeroMemory(receipt);
            CryptographicOperations.ZeroMemory(receiptDigest);
        }
    }
}
