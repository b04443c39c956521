/*
 * Audit event type names, kept as dot-separated lower-case string constants grouped by area
 * prefix: tool, auth, policy, approval, token, execution, chat, mcp, openclaw and several settings
 * families. Because these are const fields, their values are inlined into calling assemblies at
 * build time, so changing a string here needs those callers rebuilt. Matching must use the full
 * string, since segments mix underscores ("timed_out", "host_granted") with hyphens in the hermes
 * names ("context-hygiene").
 */
namespace NorvaNo.Contracts.Audit;

public static class AuditEventType
{
    public const string ToolRequested = "tool.requested";

    public const string AuthSucceeded = "auth.succeeded";

    public const string AuthFailed = "auth.failed";

    public const string PolicyEvaluated = "policy.evaluated";

    public const string PolicyDenied = "policy.denied";

    /// <summary>
    /// These four line up with ApprovalStatus: requested marks a new Pending hold, and granted,
    /// denied and expired correspond to its three terminal values.
    /// </summary>
    public const string ApprovalRequested = "approval.requested";

    public const string ApprovalGranted = "approval.granted";

    public const string ApprovalDenied = "approval.denied";

    public const string ApprovalExpired = "approval.expired";

    public const string TokenMinted = "token.minted";

    public const string ExecutionStarted = "execution.started";

    public const string ExecutionAccepted = "execution.accepted";

    public const string ExecutionSucceeded = "execution.succeeded";

    public const string ExecutionFailed = "execution.failed";

    public const string ExecutionTimedOut = "execution.timed_out";

    public const string ExecutionKilled = "execution.killed";

    public const string ExecutionIndeterminate = "execution.indeterminate";

    public const string ExecutionRejected = "execution.rejected";

    public const string ChatResponse = "chat.response";

    /// <summary>
    /// The MCP approval names begin with "mcp.", so a filter on the "approval." prefix matches
    /// "approval.granted" but not "mcp.approval.granted".
    /// </summary>
    public const string McpToolAllowed = "mcp.tool.allowed";

    public const string McpToolDenied = "mcp.tool.denied";

    public const string McpApprovalRequested = "mcp.approval.requested";

    public const string McpApprovalGranted = "mcp.approval.granted";

    public const string McpApprovalsTerminated = "mcp.approvals.terminated";

    /// <summary>
    /// The prefix "policy." covers both the gate results above ("policy.evaluated",
    /// "policy.denied") and these policy-change events, so a prefix filter needs a deeper segment
    /// such as "policy.network." to separate them.
    /// </summary>
    public const string NetworkPolicyUpdated = "policy.network.updated";

    public const string NetworkHostGranted = "policy.network.host_granted";

    public const string NetworkHostRevoked = "policy.network.host_revoked";

    public const string WorkspacePolicyUpdated = "policy.workspace.updated";

    public const string WorkspaceFolderGranted = "policy.workspace.folder_granted";

    /// <summary>
    /// Audit record emitted when an exec host.system.run prompt's
    /// allow-always grant lands in launch.json tools.exec.
    /// </summary>
    public const string ExecGrantApplied = "policy.exec.grant_applied";

    /// <summary>
    /// Named in the WorkspaceGrantTier.AlwaysAllowWrites docs as the record the runner emits when
    /// that tier is persisted.
    /// </summary>
    public const string WorkspaceWriteTrustChanged = "policy.workspace.write_trust.changed";

    public const string SecurityPostureUpdated = "policy.posture.updated";

    public const string ToolPolicyUpdated = "policy.tool.updated";

    /// <summary>
    /// Audit record emitted when the cockpit observer notices the OpenClaw
    /// config file mutated by something other than the norvano policy
    /// writer.
    /// </summary>
    public const string OpenClawConfigChanged = "openclaw.config.changed";

    /// <summary>
    /// Each settings family pairs an updated value with a reverted one; the heartbeat family adds a
    /// third value for workspace scaffolding.
    /// </summary>
    public const string ContextHygieneSettingsUpdated = "hygiene.settings.updated";
    public const string ContextHygieneReverted = "hygiene.reverted";

    public const string HeartbeatCollapseSettingsUpdated = "heartbeat.settings.updated";
    public const string HeartbeatCollapseReverted = "heartbeat.reverted";
    public const string HeartbeatWorkspaceScaffolded = "heartbeat.workspace.scaffolded";

    public const string TierRoutingSettingsUpdated = "routing.settings.updated";
    public const string TierRoutingReverted = "routing.reverted";

    public const string TuningGateDecision = "tuning.gate.decision";

    public const string FailoverSettingsUpdated = "failover.settings.updated";
    public const string FailoverReverted = "failover.reverted";

    public const string PromptCacheSettingsUpdated = "promptcache.settings.updated";
    public const string PromptCacheReverted = "promptcache.reverted";

    /// <summary>
    /// Hardening uses a relaxed and reenforced pair rather than updated and reverted.
    /// </summary>
    public const string HardeningRuleRelaxed = "policy.posture.hardening.relaxed";
    public const string HardeningRuleReenforced = "policy.posture.hardening.reenforced";

    /// <summary>
    /// A single changed value with no reverted counterpart.
    /// </summary>
    public const string LocalFastPathChanged = "localmodels.fastpath.changed";

    /// <summary>
    /// Hermes families repeat earlier family names under a "hermes." prefix, so a filter on
    /// "failover." does not match "hermes.failover.settings.updated".
    /// </summary>
    public const string HermesFailoverSettingsUpdated = "hermes.failover.settings.updated";
    public const string HermesFailoverReverted = "hermes.failover.reverted";

    public const string HermesContextHygieneSettingsUpdated = "hermes.context-hygiene.settings.updated";
    public const string HermesContextHygieneReverted = "hermes.context-hygiene.reverted";

    public const string HermesAuxModelsSettingsUpdated = "hermes.aux-models.settings.updated";
    public const string HermesAuxModelsReverted = "hermes.aux-models.reverted";

    public const string HermesProviderRoutingSettingsUpdated = "hermes.provider-routing.settings.updated";
    public const string HermesProviderRoutingReverted = "hermes.provider-routing.reverted";

    public const string HermesModelRoutesSettingsUpdated = "hermes.model-routes.settings.updated";
    public const string HermesModelRoutesReverted = "hermes.model-routes.reverted";

    public const string HermesLocalFastPathSettingsUpdated = "hermes.local-fast-path.settings.updated";
    public const string HermesLocalFastPathReverted = "hermes.local-fast-path.reverted";
}
