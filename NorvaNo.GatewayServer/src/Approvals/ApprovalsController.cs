using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorvaNo.Common.Canonicalization;
using NorvaNo.Common.Time;
using NorvaNo.Contracts.Approvals;
using NorvaNo.Contracts.Audit;
using NorvaNo.Contracts.Tools;
using NorvaNo.GatewayServer.Audit;
using NorvaNo.GatewayServer.Authentication;
using NorvaNo.GatewayServer.Configuration;
using NorvaNo.GatewayServer.Decisioning;

namespace NorvaNo.GatewayServer.Approvals;

/// <summary>
/// The approvals the tray (ApprovalPollingService, ApprovalPopupWindow) and the dashboard show:
/// GET pending, POST {id}/approve and POST {id}/deny. A decision names the hash the operator saw;
/// a different hash is refused with 409. Approving an exec approval with scope Persist keeps an
/// exec grant (AnyArgs: "binary", ExactArgv: "exact-argv") so the next run of the unchanged program
/// needs no approval.
/// </summary>
[ApiController]
[Authorize(Policy = AuthPolicies.AdminOrLocalSession)]
[Route("api/approvals")]
public sealed class ApprovalsController(ApprovalStore approvals, ExecGrantStore execGrants, AuditSink audit, IClock clock) : ControllerBase
{
    [HttpGet("pending")]
    public async Task<IActionResult> PendingAsync(CancellationToken cancellationToken) =>
        Ok(await approvals.ListPendingAsync(cancellationToken).ConfigureAwait(false));

    [HttpPost("{approvalId}/approve")]
    public Task<IActionResult> ApproveAsync(string approvalId, [FromBody] ApprovalDecisionRequest? body, CancellationToken cancellationToken) =>
        DecideAsync(approvalId, approve: true, body ?? new ApprovalDecisionRequest(), cancellationToken);

    [HttpPost("{approvalId}/deny")]
    public Task<IActionResult> DenyAsync(string approvalId, [FromBody] ApprovalDecisionRequest? body, CancellationToken cancellationToken) =>
        DecideAsync(approvalId, approve: false, body ?? new ApprovalDecisionRequest(), cancellationToken);

    private async Task<IActionResult> DecideAsync(string approvalId, bool approve, ApprovalDecisionRequest body, CancellationToken cancellationToken)
    {
        var current = await approvals.GetByIdAsync(approvalId, cancellationToken).ConfigureAwait(false);
        if (current is null)
        {
            return NotFound(new { error = "Approval not found." });
        }
        if (body.CanonicalActionHash is not null &&
            !string.Equals(body.CanonicalActionHash, current.CanonicalActionHash, StringComparison.Ordinal))
        {
            return Conflict(new { error = "The approval no longer matches the action that was shown." });
        }

        AccessGrantScope? scope = Enum.TryParse<AccessGrantScope>(body.Scope, ignoreCase: true, out var parsedScope) ? parsedScope : null;
        var resolved = await approvals.ResolveAsync(approvalId, approve, body.Reason, cancellationToken).ConfigureAwait(false);
        var (approval, changed) = resolved!.Value;
        if (changed && approve && scope == AccessGrantScope.Persist &&
            approval.Tool == nameof(ToolCategory.Process) &&
            Enum.TryParse<ProcessGrantTier>(body.ProcessTier, ignoreCase: true, out var tier) &&
            approval.CanonicalisedArguments.TryGetValue(ArgvNormalizer.ProgramKey, out var program))
        {
            var args = System.Text.Json.JsonSerializer.Deserialize<List<string>>(approval.CanonicalisedArguments.GetValueOrDefault(ArgvNormalizer.ArgsKey) ?? "[]") ?? [];
            var grant = new ExecGrantEntry
            {
                Tier = tier == ProcessGrantTier.AnyArgs ? "binary" : "exact-argv",
                ProgramPath = program,
                ProgramHash = approval.CanonicalisedArguments.GetValueOrDefault(ArgvNormalizer.ProgramHashKey),
                ArgvPreview = ToolRequestPipeline.ExecGrantPreview(program, args),
                CreatedAt = clock.UtcNow,
                OriginTriggerSource = approval.OriginTriggerSource ?? string.Empty,
            };
            execGrants.Add(grant);
            await audit.AppendAsync(AuditEventType.ExecGrantApplied, approval.CorrelationId, $"Exec grant kept: {grant.Tier} {grant.ArgvPreview}",
                approval.AgentId, approval.Tool, approval.Action, approval.CanonicalActionHash, null, cancellationToken,
                approvalId: approval.ApprovalId).ConfigureAwait(false);
        }

        return Ok(new ApprovalResolution
        {
            ApprovalId = approval.ApprovalId,
            Resolution = approval.Status,
            CanonicalActionHash = approval.CanonicalActionHash,
            Reason = body.Reason,
            Scope = approve ? scope : null,
            AlreadyResolved = !changed,
        });
    }
}
