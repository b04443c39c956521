using System.IO.Compression;
using System.Security.Claims;
using NorvaNo.Contracts.Approvals;
using NorvaNo.Contracts.Chat;
using NorvaNo.Contracts.Origin;
using NorvaNo.Contracts.Tools;
using NorvaNo.Common.Time;
using NorvaNo.GatewayServer.Approvals;
using NorvaNo.GatewayServer.Chat;
using NorvaNo.GatewayServer.Status;
using NorvaNo.GatewayServer.Configuration;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace NorvaNo.GatewayServer.Decisioning;

[ApiController]
[Authorize(Policy = "AgentRequired")]
[Route("api/tools")]
public sealed class ToolsController : ControllerBase
{
    private ToolRequestPipeline _pipeline;
    private IHostIntegrityClient _hostIntegrity;
    private PendingActionBroadcaster _pendingActionBroadcaster;
    private ApprovalWaitRegistry _waitRegistry;
    private ApprovalStore _approvalStore;
    private IClock _clock;
    private IOptions<GatewayOptions> _options;
    private ILogger<ToolsController> _logger;
    
    // Bounded continuation: a continuation can pause again (chained approval).
    private const int MaxStallHops = 4;

    public ToolsController(
        ToolRequestPipeline pipeline,
        IHostIntegrityClient hostIntegrity,
        PendingActionBroadcaster pendingActionBroadcaster,
        ApprovalWaitRegistry waitRegistry,
        ApprovalStore approvalStore,
        IClock clock,
        IOptions<GatewayOptions> options,
        ILogger<ToolsController> logger)
    {
        _pipeline = pipeline;
        _hostIntegrity = hostIntegrity;
        _pendingActionBroadcaster = pendingActionBroadcaster;
        _waitRegistry = waitRegistry;
        _approvalStore = approvalStore;
        _clock = clock;
        _options = options;
        _logger = logger;
    }

    [HttpPost("files/readtext")]
    public Task<IActionResult> ReadTextAsync([FromBody] ToolActionRequest request, CancellationToken cancellationToken)
        => ProcessToolAsync(ToolCategory.Filesystem, ToolAction.ReadText, request, cancellationToken);

    [HttpPost("files/writetext")]
    public Task<IActionResult> WriteTextAsync([FromBody] ToolActionRequest request, CancellationToken cancellationToken)
        => ProcessToolAsync(ToolCategory.Filesystem, ToolAction.WriteText, request, cancellationToken);

    [HttpPost("files/list")]
    public Task<IActionResult> ListAsync([FromBody] ToolActionRequest request, CancellationToken cancellationToken)
        => ProcessToolAsync(ToolCategory.Filesystem, ToolAction.List, request, cancellationToken);

    [HttpPost("http/fetch")]
    public Task<IActionResult> HttpFetchAsync([FromBody] ToolActionRequest request, CancellationToken cancellationToken)
        => ProcessToolAsync(ToolCategory.Network, ToolAction.HttpFetch, request, cancellationToken);

    [HttpPost("process/execute")]
    public Task<IActionResult> ExecuteAsync([FromBody] ToolActionRequest request, CancellationToken cancellationToken)
        => ProcessToolAsync(ToolCategory.Process, ToolAction.Execute, request, cancellationToken);

    private async Task<IActionResult> ProcessToolAsync(
        ToolCategory tool,
        ToolAction action,
        ToolActionRequest request,
        CancellationToken cancellationToken)
    {
        // The agent id can be null when the claim is absent; it is passed through to the pipeline
        // as is.
        var agentId = User.FindFirstValue(ClaimTypes.NameIdentifier);
        var hostTrustScore = await _hostIntegrity.GetTrustScoreAsync(cancellationToken).ConfigureAwait(false);

        var result = await _pipeline.ProcessAsync(
            tool, action, request, agentId, hostTrustScore, OriginContext.Agent, cancellationToken)
            .ConfigureAwait(false);

        // A pending approval that is not an access grant is broadcast to the
        // chat as a proposed action. Every pending result is then held for a
        // bounded time in case a decision arrives before responding.
        if (result.Outcome == "pending_approval" && !result.IsAccessGrant)
        {
            // MessageId is empty and ActionId is freshly generated because the proposal is not
            // tied to an existing chat message.
            var chatAction = new ProposedAction
            {
                ActionId = Guid.NewGuid().ToString("N"),
                MessageId = "",
                Tool = tool.ToString(),
                Action = action.ToString(),
                Arguments = request.Parameters,
                Description = request.Intent ?? $"{tool}.{action}",
                Status = ProposedActionStatus.Pending,
                ApprovalId = result.ApprovalId,
                CanonicalActionHash = result.CanonicalActionHash
            };
            // TryWrite does not wait; if the channel refuses the item, the request still continues
            // to the stall and only the log records written=false.
            var written = _pendingActionBroadcaster.Writer.TryWrite(chatAction);
            _logger.LogInformation(
                "[ToolsController] Broadcast pending action: approvalId={ApprovalId}, written={Written}",
                result.ApprovalId,
                written);
        }

        result = await StallForApprovalAsync(tool, action, request, agentId, hostTrustScore, result, cancellationToken)
            .ConfigureAwait(false);

        // Any outcome other than these four, including an unexpected string, is answered with 500
        // carrying the result body.
        return result.Outcome switch
        {
            "denied" => StatusCode(StatusCodes.Status403Forbidden, result),
            "pending_approval" => Accepted(result),
            "executed" => Ok(result),
            "execution_failed" => StatusCode(StatusCodes.Status502BadGateway, result),
            _ => StatusCode(StatusCodes.Status500InternalServerError, result)
        };
    }

    // Per-action stall: register a wait for the approval, then resolve it
    // (already decided, or waited for until the remaining budget runs out).
    // Denied → denial; approved → single-use claim and re-run through the
    // pipeline; anything else → the original pending result unchanged. A
    // continuation that pauses AGAIN (chained) holds again, bounded by
    // MaxStallHops, against one shared deadline.
    private async Task<ToolDecisionResult> StallForApprovalAsync(
        ToolCategory tool,
        ToolAction action,
        ToolActionRequest request,
        string? agentId,
        int hostTrustScore,
        ToolDecisionResult result,
        CancellationToken cancellationToken)
    {
        // The deadline is computed once so every hop of a chained approval shares one window; a
        // negative configured window is clamped to zero, which makes the first remaining-time
        // check return the pending result at once.
        var deadline = _clock.UtcNow
            + TimeSpan.FromSeconds(Math.Max(0, _options.Value.StallWindowSeconds));
        var waited = new HashSet<string>(StringComparer.Ordinal); // bounded against re-waiting the same approval
        for (var hop = 0; hop < MaxStallHops; hop++)
        {
            if (result.Outcome != "pending_approval" || string.IsNullOrWhiteSpace(result.ApprovalId))
            {
                return result;
            }
            var approvalId = result.ApprovalId;
            // An approval id already waited on ends the loop, so a re-run that reports the same
            // pending approval cannot make the request wait on it twice.
            if (!waited.Add(approvalId))
            {
                return result;
            }
            var remaining = deadline - _clock.UtcNow;
            if (remaining <= TimeSpan.Zero)
            {
                return result;
            }

            // The wait is registered before the store is read in ResolveOrWaitAsync, so a decision
            // landing between the read and the wait still reaches this registration.
            using var registration = _waitRegistry.Register(approvalId);

            var read = await ResolveOrWaitAsync(approvalId, remaining, registration, cancellationToken).ConfigureAwait(false);

            switch (read)
            {
                case ApprovalStatus.Denied:
                    return BuildDenial(result);

                case ApprovalStatus.Expired:
                    return result; // fall through to the original pending/timeout shape

                case ApprovalStatus.Approved:
                    {
                        // Single-use claim, not a bare store re-read.
                        if (!await _approvalStore.TryClaimContinuationAsync(approvalId, cancellationToken).ConfigureAwait(false))
                        {
                            return result; // resolved for us concurrently → original pending response
                        }

                        // The re-run goes through the full pipeline again, so policy and the host
                        // trust score captured at the start still apply to the approved action.
                        result = await _pipeline.ProcessAsync(
                            tool, action, request, agentId, hostTrustScore, OriginContext.Agent, cancellationToken)
                            .ConfigureAwait(false);
                        // Loop again: a chained pause holds once more; an executed/denied
                        // outcome exits at the top of the loop.
                        continue;
                    }

                default:
                    // Timed out (null) — the original pending result.
                    return result;
            }
        }

        // Reaching the hop limit returns whatever the last pipeline run produced, which can still
        // be pending and is then answered with 202.
        return result; // bounded chain — a still-pending pause is not an error
    }

    // The row could have been decided while the pipeline assembled the
    // pending result. Read it before parking — an already-decided row
    // short-circuits; only a still-open row waits on the registration.
    private async Task<ApprovalStatus?> ResolveOrWaitAsync(
        string approvalId,
        TimeSpan remaining,
        ApprovalWaitRegistry.Registration registration,
        CancellationToken cancellationToken)
    {
        var approval = await _approvalStore.GetByIdAsync(approvalId, cancellationToken).ConfigureAwait(false);
        // A null approval, or one in any other status, falls through to waiting on the
        // registration until the remaining time runs out.
        if (approval?.Status is ApprovalStatus.Approved or ApprovalStatus.Denied or ApprovalStatus.Expired)
        {
            return approval.Status;
        }

        // A null result means the wait ended without a decision; the caller treats it like expiry
        // and keeps the pending result.
        return await registration.WaitAsync(remaining, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The denial keeps the correlation id and action hash of the pending result so callers can
    /// match it to the original request.
    /// </summary>
    private static ToolDecisionResult BuildDenial(ToolDecisionResult pending) =>
        new()
        {
            CorrelationId = pending.CorrelationId,
            Outcome = "denied",
            Message = "The action was denied by a human approver.",
            ReasonCodes = ["approval-denied"],
            CanonicalActionHash = pending.CanonicalActionHash
        };
}
