using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorvaNo.Common.Security;
using NorvaNo.Common.Serialization;
using NorvaNo.Contracts.Approvals;
using NorvaNo.GatewayServer.Approvals;
using NorvaNo.GatewayServer.Audit;
using NorvaNo.GatewayServer.Authentication;

namespace NorvaNo.GatewayServer.Integrations;

/// <summary>
/// The routes NorvaNo.McpProxy calls with the admin key (ProxyGatewayClient): the approval for a
/// tools/call that its policy holds for approval, and its audit events.
/// </summary>
[ApiController]
[Route("api/proxy")]
[Authorize(Policy = AuthPolicies.AdminRequired)]
public sealed class McpProxyController : ControllerBase
{
    private readonly ApprovalStore _approvals;
    private readonly AuditSink _audit;

    public McpProxyController(ApprovalStore approvals, AuditSink audit)
    {
        _approvals = approvals;
        _audit = audit;
    }

    /// <summary>
    /// One approval per tool and arguments hash: an approved (or denied) one not yet used is used by this
    /// call (status approved or denied), else the pending one, found or created, is listed with the tray's approvals.
    /// </summary>
    [HttpPost("approvals")]
    public async Task<IActionResult> FindOrCreateApproval([FromBody] FindOrCreateApprovalRequest request, CancellationToken cancellationToken)
    {
        var actionHash = HashChain.ComputeHash(
            CanonicalJson.Serialize(new { tool = request.ToolName, argumentsHash = request.ArgumentsHash }), null);
        var approval = await _approvals.TryConsumeApprovedAsync(actionHash, cancellationToken).ConfigureAwait(false)
            ?? await _approvals.TryConsumeApprovedAsync(actionHash, cancellationToken, ApprovalStatus.Denied).ConfigureAwait(false);
        if (approval is null)
        {
            (approval, _) = await _approvals.FindOrCreatePendingAsync(new ApprovalRequest
            {
                ApprovalId = "",
                CorrelationId = Guid.NewGuid().ToString("N"),
                Tool = request.ToolName,
                Action = "tools/call",
                CanonicalActionHash = actionHash,
                CanonicalisedArguments = new Dictionary<string, string> { ["arguments"] = request.ArgumentsCanonicalJson },
                RequestedAt = DateTimeOffset.UtcNow,
            }, cancellationToken).ConfigureAwait(false);
        }

        return Ok(new
        {
            status = approval.Status.ToString().ToLowerInvariant(),
            approval_id = approval.ApprovalId,
            expires_at = approval.ExpiresAt,
        });
    }

    [HttpPost("audit/event")]
    public async Task<IActionResult> AuditEvent([FromBody] ProxyAuditEventRequest request, CancellationToken cancellationToken)
    {
        var appended = await _audit.AppendAsync(
            request.EventType,
            request.CorrelationId,
            request.Message,
            tool: request.ToolName,
            canonicalActionHash: request.CanonicalActionHash,
            cancellationToken: cancellationToken).ConfigureAwait(false);
        return Ok(new { event_id = appended.EventId });
    }
}
