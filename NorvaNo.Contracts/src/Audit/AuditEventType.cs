/*
 * Defines the audit event names as string constants, each a lowercase dotted name whose leading
 * segment groups related events, such as tool, auth, policy, approval, execution, server, mcp,
 * hermes or support. Grouping by leading segment lets a consumer select a family of events with a
 * prefix match, though several families below share or split prefixes in ways that change what
 * such a match returns. Because these are const fields, the compiler copies each value into every
 * assembly that uses it, so a changed value only reaches those callers after they are rebuilt.
 * Each value must stay distinct from the rest, or two event kinds would be indistinguishable.
 */
namespace NorvaNo.Contracts.Audit;

/// <summary>
/// Static with only const members, so it is never instantiated, and each value can serve as a
/// switch case label or an attribute argument.
/// </summary>
public static class AuditEventType
{
    public const string ToolRequested       = "tool.requested";
    /// <summary>
    /// These auth.* names are separate from the server.auth.* names further down, so a match on the
    /// auth. prefix does not pick up the server login, lockout or MFA events.
    /// </summary>
    public const string AuthSucceeded       = "auth.succeeded";
    public const string AuthFailed          = "auth.failed";
    public const string PolicyEvaluated     = "policy.evaluated";
    /// <summary>
    /// PolicyDenied shares the policy. prefix with the network, workspace, exec, posture, hardening
    /// and tool events below, so a match on policy. returns all of them together.
    /// </summary>
    public const string PolicyDenied        = "policy.denied";
    public const string ApprovalRequested   = "approval.requested";
    public const string ApprovalGranted     = "approval.granted";
    public const string ApprovalDenied      = "approval.denied";
    public const string ApprovalExpired     = "approval.expired";
    public const string TokenMinted         = "token.minted";
    public const string ExecutionStarted    = "execution.started";
    public const string ExecutionAccepted   = "execution.accepted";   // verifier confirmed handoff to the downstream service
    public const string ExecutionSucceeded  = "execution.succeeded";
    public const string ExecutionFailed     = "execution.failed";
    /// <summary>
    /// Multi-word segments here join with an underscore, as in timed_out, unlike the hyphenated
    /// hermes.* segments further down.
    /// </summary>
    public const string ExecutionTimedOut   = "execution.timed_out";
    public const string ExecutionKilled     = "execution.killed";
    public const string ExecutionIndeterminate = "execution.indeterminate";
    public const string ExecutionRejected   = "execution.rejected";   // verifier denied or token unusable
    public const string ChatResponse        = "chat.response";

    // Server auth lifecycle events
    public const string ServerLoginSucceeded = "server.auth.login.succeeded";
    public const string ServerLoginFailed    = "server.auth.login.failed";
    public const string ServerLockout        = "server.auth.lockout";
    public const string ServerMfaEnabled     = "server.auth.mfa.enabled";
    public const string ServerMfaDisabled    = "server.auth.mfa.disabled";
    public const string ServerPasswordChanged = "server.auth.password.changed";
    public const string ServerRecoveryReset   = "server.auth.recovery.reset";
    public const string ServerOperatorSeeded  = "server.auth.operator.seeded";
    public const string ServerOperatorCreated = "server.auth.operator.created";

    // Operator-mode + service lifecycle events
    public const string ServerModeChangeRequested = "server.mode.change.requested";
    public const string ServerModeChangeApplied   = "server.mode.change.applied";

    // Emitted when a server- or both-scope mode comes up without a matching inbound
    // firewall rule — it would be unreachable.
    public const string ServerModeEnabledWithoutFirewallRule = "server.mode.enabled_without_firewall_rule";
    /// <summary>
    /// Service changes sit under server.service., apart from server.mode., so a filter on either
    /// prefix sees only its own requested and applied pair.
    /// </summary>
    public const string ServerServiceChangeRequested = "server.service.change.requested";
    public const string ServerServiceChangeApplied   = "server.service.change.applied";

    // MCP server events
    public const string McpToolAllowed              = "mcp.tool.allowed";
    public const string McpToolDenied               = "mcp.tool.denied";
    public const string McpApprovalRequested        = "mcp.approval.requested";
    public const string McpApprovalGranted          = "mcp.approval.granted";
    /// <summary>
    /// The plural approvals segment means a match on mcp.approval. skips this event, since the
    /// character after approval is s, not a dot.
    /// </summary>
    public const string McpApprovalsTerminated      = "mcp.approvals.terminated";

    // Network capability policy events
    public const string NetworkPolicyUpdated  = "policy.network.updated";
    /// <summary>
    /// Grant and revoke sit under policy.network. beside NetworkPolicyUpdated, so one prefix covers
    /// all three network events.
    /// </summary>
    public const string NetworkHostGranted    = "policy.network.host_granted";
    public const string NetworkHostRevoked    = "policy.network.host_revoked";

    // Workspace capability policy events
    public const string WorkspacePolicyUpdated       = "policy.workspace.updated";
    public const string WorkspaceFolderGranted       = "policy.workspace.folder_granted";
    /// <summary>
    /// Although listed with the workspace events, this value sits under policy.exec., not
    /// policy.workspace., so a policy.workspace. prefix match leaves it out.
    /// </summary>
    public const string ExecGrantApplied             = "policy.exec.grant_applied";
    public const string WorkspaceWriteTrustChanged   = "policy.workspace.write_trust.changed";

    // Security posture events
    public const string SecurityPostureUpdated       = "policy.posture.updated";

    // Per-tool master switch events
    public const string ToolPolicyUpdated            = "policy.tool.updated";

    // OpenClaw configuration orchestrator events
    public const string OpenClawConfigChanged        = "openclaw.config.changed";

    // Context hygiene
    public const string ContextHygieneSettingsUpdated = "hygiene.settings.updated";

    public const string ContextHygieneReverted        = "hygiene.reverted";

    // Heartbeat collapse
    public const string HeartbeatCollapseSettingsUpdated    = "heartbeat.settings.updated";

    public const string HeartbeatCollapseReverted           = "heartbeat.reverted";

    public const string HeartbeatWorkspaceScaffolded        = "heartbeat.workspace.scaffolded";

    // Tier routing
    public const string TierRoutingSettingsUpdated          = "routing.settings.updated";

    public const string TierRoutingReverted                 = "routing.reverted";

    // Tuning gate
    public const string TuningGateDecision                  = "tuning.gate.decision";

    // Failover
    public const string FailoverSettingsUpdated             = "failover.settings.updated";

    /// <summary>
    /// The unprefixed failover, hygiene, heartbeat, routing and promptcache names are separate
    /// strings from the hermes.* ones below; for example failover.reverted never equals
    /// hermes.failover.reverted.
    /// </summary>
    public const string FailoverReverted                    = "failover.reverted";

    // Prompt caching
    public const string PromptCacheSettingsUpdated          = "promptcache.settings.updated";

    public const string PromptCacheReverted                 = "promptcache.reverted";

    // Selective security hardening
    public const string HardeningRuleRelaxed                = "policy.posture.hardening.relaxed";

    /// <summary>
    /// Hardening names extend policy.posture., so a policy.posture. prefix match returns both of
    /// these along with SecurityPostureUpdated.
    /// </summary>
    public const string HardeningRuleReenforced             = "policy.posture.hardening.reenforced";

    // Local-model fast path
    public const string LocalFastPathChanged                = "localmodels.fastpath.changed";

    // Hermes-prefixed settings lifecycle events
    public const string HermesFailoverSettingsUpdated       = "hermes.failover.settings.updated";

    public const string HermesFailoverReverted              = "hermes.failover.reverted";

    /// <summary>
    /// Compare names exactly: context-hygiene here keeps its hyphen, while the unprefixed
    /// counterpart uses the single segment hygiene.
    /// </summary>
    public const string HermesContextHygieneSettingsUpdated = "hermes.context-hygiene.settings.updated";

    public const string HermesContextHygieneReverted        = "hermes.context-hygiene.reverted";

    public const string HermesAuxModelsSettingsUpdated      = "hermes.aux-models.settings.updated";

    public const string HermesAuxModelsReverted             = "hermes.aux-models.reverted";

    public const string HermesProviderRoutingSettingsUpdated= "hermes.provider-routing.settings.updated";

    public const string HermesProviderRoutingReverted       = "hermes.provider-routing.reverted";

    public const string HermesModelRoutesSettingsUpdated    = "hermes.model-routes.settings.updated";

    public const string HermesModelRoutesReverted           = "hermes.model-routes.reverted";

    /// <summary>
    /// This name ends in settings.updated, whereas the unprefixed LocalFastPathChanged lives under
    /// localmodels.fastpath., so the two share no common prefix.
    /// </summary>
    public const string HermesLocalFastPathSettingsUpdated  = "hermes.local-fast-path.settings.updated";

    public const string HermesLocalFastPathReverted         = "hermes.local-fast-path.reverted";

    /// <summary>
    /// A client log-ingest request was rejected because it exceeded the rate limit.
    /// </summary>
    public const string ClientLogIngestRateLimited  = "clientlogs.ingest.rate_limited";

    /// <summary>
    /// A client log-ingest request was rejected because its payload was too large.
    /// </summary>
    public const string ClientLogIngestOversized    = "clientlogs.ingest.oversized";

    // Support mode
    public const string SupportModeEnabled          = "support.mode.enabled";
    /// <summary>
    /// SupportModeAutoReverted is a distinct kind from SupportModeDisabled, so the log keeps an
    /// explicit disable apart from an automatic revert.
    /// </summary>
    public const string SupportModeDisabled         = "support.mode.disabled";
    public const string SupportModeAutoReverted     = "support.mode.auto_reverted";
    public const string SupportBundleProduced       = "support.bundle.produced";
}
