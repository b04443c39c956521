/*
 * Turns one agent tool request into a decision and, when the decision allows it, an execution.
 * ProcessAsync checks the correlation id, audits the request and canonicalizes the parameters
 * against an authority snapshot. Evaluate then turns the canonical action into an outcome, a
 * capability basis and reason codes. A deny ends in DenyAsync. An approval requirement either
 * consumes an approved entry for the same canonical hash or returns the pending one. Otherwise a
 * capability is issued through the shared GatewayExecutorChannel and sent to the executor with the
 * canonical parameters. Audit rows follow in order: requested, evaluated, then denied, or minted
 * and, on failure, execution failed.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Options;
using NorvaNo.Common.Canonicalization;
using NorvaNo.Common.Time;
using NorvaNo.Contracts.Approvals;
using NorvaNo.Contracts.Audit;
using NorvaNo.Contracts.Origin;
using NorvaNo.Contracts.Policy;
using NorvaNo.Contracts.Tools;
using NorvaNo.ExecutorChannel;
using NorvaNo.GatewayServer.Approvals;
using NorvaNo.GatewayServer.Audit;
using NorvaNo.GatewayServer.Configuration;
using NorvaNo.GatewayServer.ExecutorChannel;

namespace NorvaNo.GatewayServer.Decisioning;

/// <summary>
/// The governed path of one tool request: canonicalize it, decide by policy and host trust, hold it
/// for approval when the policy asks for one (one pending approval per canonical action hash),
/// mint a one-shot capability envelope, have the executor carry it out, and audit each step.
/// Policy: a host trust score below CriticalTrustThreshold denies; reads and lists under a
/// workspace root and fetches of an allowed domain are allowed; writes need approval when
/// RequireApprovalForWrites is set unless the target lies under a write-trusted root; a process
/// run is allowed by a kept exec grant for this program with the bytes approved ("binary": any
/// arguments, "exact-argv": these arguments) and otherwise takes PolicyDefaultOutcome; a trust score
/// below LowTrustThreshold turns an allow into an approval.
/// </summary>
public sealed class ToolRequestPipeline(
    AuditSink audit,
    ApprovalStore approvals,
    ExecGrantStore execGrants,
    IExecutorClient executor,
    GatewayExecutorChannel channel,
    IOptions<GatewayOptions> options,
    IClock clock,
    ILogger<ToolRequestPipeline> logger)
{
    /// <summary>
    /// An invalid correlation id returns denied before any audit write, so such a request leaves no
    /// audit row; every later exit is audited. The host trust score comes from the caller. Evaluate
    /// compares the raw value against the thresholds, and it is clamped to 0..100 only when written
    /// into the capability claims.
    /// </summary>
    public async Task<ToolDecisionResult> ProcessAsync(
        ToolCategory tool,
        ToolAction action,
        ToolActionRequest request,
        string? agentId,
        int hostTrustScore,
        OriginContext origin,
        CancellationToken cancellationToken)
    {
        if (!InputCanonicalizer.IsValidCorrelationId(request.CorrelationId))
        {
            return new ToolDecisionResult
            {
                CorrelationId = request.CorrelationId,
                Outcome = "denied",
                Message = "A correlation id (1 to 128 characters) is required.",
                ReasonCodes = ["invalid-correlation-id"],
            };
        }

        var correlationId = request.CorrelationId;
        var toolName = tool.ToString();
        var actionName = action.ToString();
        // The ToolRequested message is the agent's stated intent when it is non-empty, else
        // "Tool.Action", for example "Filesystem.WriteText".
        await audit.AppendAsync(AuditEventType.ToolRequested, correlationId, request.Intent is { Length: > 0 } intent ? intent : $"{toolName}.{actionName}",
            agentId, toolName, actionName, null, origin, cancellationToken).ConfigureAwait(false);

        // The same snapshot instance is passed to both canonicalization and Evaluate, so both
        // judge the request against one view of the options.
        var authority = ExecutionAuthoritySnapshot.Capture(options.Value, tool);
        CanonicalToolAction canonical;
        // Only these four exception types become a canonicalization-failed deny; any other
        // exception propagates to the caller. The hash passed to DenyAsync is null because no
        // canonical action exists yet.
        try
        {
            canonical = InputCanonicalizer.Canonicalize(tool, action, request.Parameters, authority);
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or IOException or UnauthorizedAccessException)
        {
            return await DenyAsync(correlationId, agentId, toolName, actionName, null, origin, ["canonicalization-failed"], exception.Message, cancellationToken).ConfigureAwait(false);
        }

        var hash = canonical.CanonicalActionHashHex;
        // The basis returned here is replaced below when a per-invocation approval is consumed.
        var (outcome, basis, reasons) = Evaluate(tool, action, canonical, authority, hostTrustScore);
        await audit.AppendAsync(AuditEventType.PolicyEvaluated, correlationId, $"{outcome}: {string.Join(", ", reasons)}",
            agentId, toolName, actionName, hash, origin, cancellationToken).ConfigureAwait(false);

        if (outcome == PolicyOutcome.Deny)
        {
            return await DenyAsync(correlationId, agentId, toolName, actionName, hash, origin, reasons, "Denied by policy.", cancellationToken).ConfigureAwait(false);
        }

        string? approvalId = null;
        if (outcome == PolicyOutcome.RequireApproval)
        {
            // An approved entry is looked up by the canonical hash alone, so any change in the
            // canonicalized parameters yields a different hash and needs its own approval.
            var approved = await approvals.TryConsumeApprovedAsync(hash, cancellationToken).ConfigureAwait(false);
            if (approved is null)
            {
                // ApprovalId is passed empty. The id returned to the caller is read back from the
                // stored pending entry, so a retried identical request gets the same ApprovalId
                // and ExpiresAt.
                var (pending, _) = await approvals.FindOrCreatePendingAsync(new ApprovalRequest
                {
                    ApprovalId = string.Empty,
                    CorrelationId = correlationId,
                    Tool = toolName,
                    Action = actionName,
                    CanonicalActionHash = hash,
                    CanonicalisedArguments = canonical.ExecutorParameters,
                    HostTrustScore = hostTrustScore,
                    PolicyReasonCodes = reasons,
                    RequestedAt = clock.UtcNow,
                    AgentId = agentId,
                    OriginTriggerSource = origin.Source.ToString(),
                    OriginChannel = origin.Channel,
                    OriginSender = origin.Sender,
                }, cancellationToken).ConfigureAwait(false);
                return new ToolDecisionResult
                {
                    CorrelationId = correlationId,
                    Outcome = "pending_approval",
                    Message = "The action waits for a human approval.",
                    ReasonCodes = reasons,
                    CanonicalActionHash = hash,
                    ApprovalId = pending.ApprovalId,
                    ExpiresAt = pending.ExpiresAt,
                };
            }

            // A consumed approval takes precedence over any grant or policy basis. Its id is
            // written into the TokenMinted and ExecutionFailed audit rows.
            approvalId = approved.ApprovalId;
            basis = CapabilityAuthorizationBasis.PerInvocationApproval;
        }

        // Mint the one-shot capability: at most MaxTokenLifetimeSeconds, within the envelope's own limit.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Seconds become milliseconds in long arithmetic, then are held between one second and the
        // envelope maximum. For example, a MaxTokenLifetimeSeconds of 0 or less gives 1000 ms, and
        // 30 gives 30000 ms when that is under the maximum.
        var lifetime = Math.Clamp(options.Value.MaxTokenLifetimeSeconds * 1000L, 1000L, CapabilityEnvelopeConstants.MaximumLifetimeMilliseconds);
        // Each mint draws fresh random bytes for the capability id. The claims bind the channel
        // epoch, the correlation id and the canonical tool, action, hash and authorities, so the
        // envelope names exactly the action that was evaluated.
        var claims = new CapabilityClaimsV1(
            channel.Epoch,
            RandomNumberGenerator.GetBytes(CapabilityEnvelopeConstants.CapabilityIdSize),
            correlationId,
            now,
            now + lifetime,
            canonical.Tool,
            canonical.Action,
            canonical.CanonicalActionHash,
            basis,
            Math.Clamp(hostTrustScore, 0, 100),
            canonical.PathAuthorities,
            canonical.DomainAuthorities,
            canonical.Restriction);
        // Issue signs these claims with the channel's capability key.
        var capability = channel.Issue(claims);
        await audit.AppendAsync(new AuditWrite(AuditEventType.TokenMinted, correlationId, $"Capability minted ({basis})",
            agentId, toolName, actionName, hash, origin, BootEpoch: channel.BootEpoch, CapabilityId: claims.CapabilityIdBase64Url,
            ApprovalId: approvalId), cancellationToken).ConfigureAwait(false);

        // A run the executor reports as failed is returned as execution_failed rather than thrown;
        // exceptions from ExecuteAsync are not caught here.
        var result = await executor.ExecuteAsync(capability, canonical.ExecutorParameters, cancellationToken).ConfigureAwait(false);
        if (!result.Success)
        {
            logger.LogWarning("Tool request {CorrelationId} failed in the executor: {Error}", correlationId, result.Error);
            await audit.AppendAsync(new AuditWrite(AuditEventType.ExecutionFailed, correlationId, result.Error ?? "Execution failed.",
                agentId, toolName, actionName, hash, origin, BootEpoch: channel.BootEpoch, CapabilityId: claims.CapabilityIdBase64Url,
                ApprovalId: approvalId), cancellationToken).ConfigureAwait(false);
        }

        // ExecutionResult is filled only on success, and Message carries the executor's error only
        // on failure.
        return new ToolDecisionResult
        {
            CorrelationId = correlationId,
            Outcome = result.Success ? "executed" : "execution_failed",
            Message = result.Success ? null : result.Error,
            ReasonCodes = reasons,
            CanonicalActionHash = hash,
            ApprovalId = approvalId,
            ExecutionResult = result.Success ? result.Output : null,
        };
    }

    /// <summary>
    /// Works in three stages: a critical-trust check that denies at once, a rule for each tool and
    /// action, then a low-trust step. The low-trust step only turns Allow into RequireApproval and
    /// never relaxes an approval. Reasons accumulate in that order. For example, a write outside
    /// the trusted roots from a low-trust host yields only write-requires-approval, because the
    /// outcome is no longer Allow when the low-trust step runs.
    /// </summary>
    private (PolicyOutcome Outcome, CapabilityAuthorizationBasis Basis, List<string> Reasons) Evaluate(
        ToolCategory tool,
        ToolAction action,
        CanonicalToolAction canonical,
        ExecutionAuthoritySnapshot authority,
        int hostTrustScore)
    {
        var reasons = new List<string>();
        // For example, with CriticalTrustThreshold 20, a score of 19 denies and 20 continues. The
        // basis returned with Deny is not used, because ProcessAsync stops there.
        if (hostTrustScore < authority.CriticalTrustThreshold)
        {
            reasons.Add("host-trust-critical");
            return (PolicyOutcome.Deny, CapabilityAuthorizationBasis.PolicyAllow, reasons);
        }

        var outcome = PolicyOutcome.Allow;
        var basis = CapabilityAuthorizationBasis.PolicyAllow;
        switch (tool, action)
        {
            case (ToolCategory.Filesystem, ToolAction.WriteText):
                // The null-forgiving operator relies on canonicalization having set ResolvedPath
                // for a write. With RequireApprovalForWrites off, every write records
                // write-trusted-root, even one outside those roots.
                if (authority.RequireApprovalForWrites &&
                    !PathCanonicalizer.IsContainedInAny(canonical.ResolvedPath!, authority.WriteTrustedRoots.Select(root => root.Path).ToList()))
                {
                    outcome = PolicyOutcome.RequireApproval;
                    reasons.Add("write-requires-approval");
                }
                else
                {
                    reasons.Add("write-trusted-root");
                }
                break;
            case (ToolCategory.Process, ToolAction.Execute):
                var preview = ExecGrantPreview(canonical.ProgramPath!, canonical.Args!);
                // A grant matches only when program path and program hash, the latter taken from
                // the canonicalized executor parameters, are ordinally equal. A replaced binary at
                // the same path therefore matches no grant. An exact-argv grant must also match
                // the preview string, and the first matching grant in store order wins.
                var grant = execGrants.Read().Grants.FirstOrDefault(g =>
                    string.Equals(g.ProgramPath, canonical.ProgramPath, StringComparison.Ordinal) &&
                    string.Equals(g.ProgramHash, canonical.ExecutorParameters[ArgvNormalizer.ProgramHashKey], StringComparison.Ordinal) &&
                    (g.Tier == "binary" || (g.Tier == "exact-argv" && string.Equals(g.ArgvPreview, preview, StringComparison.Ordinal))));
                if (grant is not null)
                {
                    basis = grant.Tier == "binary" ? CapabilityAuthorizationBasis.BinaryAnyArgsGrant : CapabilityAuthorizationBasis.ExactArgvGrant;
                    reasons.Add("exec-grant-" + grant.Tier);
                }
                else
                {
                    // PolicyDefaultOutcome may itself be Allow, in which case the low-trust step
                    // below still applies.
                    outcome = authority.PolicyDefaultOutcome;
                    reasons.Add("policy-default");
                }
                break;
            // This method makes no domain check for network requests; the reason code is recorded
            // unconditionally.
            case (ToolCategory.Network, _):
                reasons.Add("domain-allowed");
                break;
            // Every other tool and action pair, including filesystem reads and lists, is allowed
            // here with workspace-read.
            default:
                reasons.Add("workspace-read");
                break;
        }

        // For example, with LowTrustThreshold 50, a score of 40 turns an allow into an approval,
        // and host-trust-low is appended after the tool's reason.
        if (outcome == PolicyOutcome.Allow && hostTrustScore < authority.LowTrustThreshold)
        {
            outcome = PolicyOutcome.RequireApproval;
            reasons.Add("host-trust-low");
        }

        return (outcome, basis, reasons);
    }

    /// <summary>How an exec grant names one command line: the program's name followed by its arguments.</summary>
    internal static string ExecGrantPreview(string programPath, IReadOnlyList<string> args) =>
        string.Join(' ', [ArgvNormalizer.ProgramBasename(programPath), .. args]);

    /// <summary>
    /// Writes one PolicyDenied row holding the message and the joined reasons, then returns a
    /// denied result with no approval id or execution result. It serves both canonicalization
    /// failures, with a null hash, and policy denies.
    /// </summary>
    private async Task<ToolDecisionResult> DenyAsync(
        string correlationId,
        string? agentId,
        string tool,
        string action,
        string? hash,
        OriginContext origin,
        IReadOnlyList<string> reasons,
        string message,
        CancellationToken cancellationToken)
    {
        await audit.AppendAsync(AuditEventType.PolicyDenied, correlationId, $"{message} ({string.Join(", ", reasons)})",
            agentId, tool, action, hash, origin, cancellationToken).ConfigureAwait(false);
        return new ToolDecisionResult
        {
            CorrelationId = correlationId,
            Outcome = "denied",
            Message = message,
            ReasonCodes = reasons,
            CanonicalActionHash = hash,
        };
    }
}
