using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorvaNo.Contracts.Audit;
using NorvaNo.ExecutorChannel;
using NorvaNo.GatewayServer.Authentication;
using NorvaNo.GatewayServer.ExecutorChannel;
using NorvaNo.GatewayServer.Persistence;

namespace NorvaNo.GatewayServer.Audit;

/// <summary>
/// POST /internal/executor/audit: the executor's signed audit receipts (accepted attempt, terminal
/// result, validation failure, rejection summary). A receipt that verifies with the
/// ExecutorAuditReceiptV1 key is appended to the audit chain and answered with an acknowledgement
/// signed with the GatewayAuditAcknowledgementV1 key, chained to the receipt's digest and naming the
/// audit event; a receipt already recorded is acknowledged as Duplicate. Anything else gets 401,
/// which the executor treats as "audit unavailable" and does not act.
/// </summary>
[ApiController]
[LoopbackOnly]
[Route("internal/executor/audit")]
public sealed class ExecutorAuditController(GatewayExecutorChannel channel, AuditSink audit, GatewayDbContext db) : ControllerBase
{
    private const string MediaType = "application/octet-stream";

    [HttpPost]
    public async Task<IActionResult> ReceiveAsync(CancellationToken cancellationToken)
    {
        var receipt = await ReadBoundedAsync(cancellationToken).ConfigureAwait(false);
        if (receipt is null || channel.VerifyReceipt(receipt, out var message) != ExecutionAuditVerificationStatus.Verified || message is null)
        {
            return Unauthorized();
        }

        var digest = ExecutionAuditProtocolV1.ComputeDigest(receipt);
        var digestHex = Convert.ToHexStringLower(digest);
        var existing = await db.AuditEvents.AsNoTracking()
            .Where(e => e.ReceiptDigest == digestHex)
            .Select(e => new { e.EventId, e.EventHash, e.SequenceNumber, e.Timestamp })
            .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        if (existing is not null)
        {
            return File(channel.Acknowledge(message.Kind, digest, ExecutionAuditAcknowledgementDisposition.Duplicate,
                existing.EventId, existing.EventHash!, existing.SequenceNumber, existing.Timestamp), MediaType);
        }

        var hasLifecycle = message.CapabilityId is not null;
        var correlationId = message.CorrelationId ?? "executor:" + digestHex[..16];
        var details = message.Kind switch
        {
            ExecutionAuditMessageKind.AcceptedAttempt => "Executor accepted the capability",
            ExecutionAuditMessageKind.TerminalResult => $"Executor finished: {message.Outcome} ({message.Reason}, {message.DurationMilliseconds} ms)",
            ExecutionAuditMessageKind.DirectRejectionSummary => $"Executor refused {message.Count} unauthenticated request(s) ({message.Reason})",
            _ => $"Executor rejected the request ({message.Reason})",
        };
        var appended = await audit.AppendAsync(new AuditWrite(
            EventType(message),
            correlationId,
            details,
            AgentId: null,
            Tool: hasLifecycle ? message.Tool.ToString() : null,
            Action: hasLifecycle ? message.Action.ToString() : null,
            CanonicalActionHash: message.CanonicalActionHash is null ? null : Convert.ToHexStringLower(message.CanonicalActionHash),
            Origin: null,
            LifecycleState: message.Kind.ToString(),
            TerminalOutcome: message.Kind == ExecutionAuditMessageKind.TerminalResult ? message.Outcome.ToString() : null,
            ReasonCode: message.Reason == ExecutionAuditReason.None ? null : message.Reason.ToString(),
            BootEpoch: channel.BootEpoch,
            CapabilityId: hasLifecycle ? Base64Url.Encode(message.CapabilityId) : null,
            ReceiptDigest: digestHex), cancellationToken).ConfigureAwait(false);

        return File(channel.Acknowledge(message.Kind, digest, ExecutionAuditAcknowledgementDisposition.Committed,
            appended.EventId, appended.EventHash, appended.SequenceNumber, appended.Timestamp), MediaType);
    }

    private static string EventType(ExecutionAuditMessageV1 message) => message.Kind switch
    {
        ExecutionAuditMessageKind.AcceptedAttempt => AuditEventType.ExecutionAccepted,
        ExecutionAuditMessageKind.TerminalResult => message.Outcome switch
        {
            ExecutionTerminalOutcome.Succeeded => AuditEventType.ExecutionSucceeded,
            ExecutionTerminalOutcome.TimedOut => AuditEventType.ExecutionTimedOut,
            ExecutionTerminalOutcome.Killed => AuditEventType.ExecutionKilled,
            ExecutionTerminalOutcome.Indeterminate => AuditEventType.ExecutionIndeterminate,
            _ => AuditEventType.ExecutionFailed,
        },
        _ => AuditEventType.ExecutionRejected,
    };

    /// <summary>The receipt bytes, or null when the body is empty or larger than an audit message may be.</summary>
    private async Task<byte[]?> ReadBoundedAsync(CancellationToken cancellationToken)
    {
        if (Request.ContentLength > ExecutorChannelConstants.MaximumAuditMessageSize)
        {
            return null;
        }
        using var buffer = new MemoryStream();
        var chunk = new byte[4096];
        int read;
        while ((read = await Request.Body.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            if (buffer.Length + read > ExecutorChannelConstants.MaximumAuditMessageSize)
            {
                return null;
            }
            buffer.Write(chunk, 0, read);
        }
        return buffer.Length == 0 ? null : buffer.ToArray();
    }
}
