namespace NorvaNo.Contracts.Approvals;

/// <summary>
/// Canonical record of a held action awaiting operator resolution.
/// This is the spine's first domain type: an approval is the atomic unit of
/// "hold-for-operator" state that the cockpit approval queue, the
/// <c>agent_request_approval</c> hold-and-poll mechanism, and the buffered
/// Discord channel card all surface uniformly.
///
/// A request is issued by the policy gate when an action classifies above the
/// auto-allow tier. The body is serialised BEFORE the approval record is created,
/// so the queue reviews exactly the bytes the bot will send if approved, and the
/// executor re-drives the same canonical body on resolve, closing the
/// review/execute split. Approvals are NEVER persisted: they live in memory and
/// time out per the configured <c>ApprovalTimeoutMinutes</c> inside the daemon;
/// the resolution is audited via <c>approval.granted|denied|expired</c>.
/// </summary>
public sealed record ApprovalRequest
{
    /// <summary>
    /// Unique key for this approval; the resolve endpoint and the approval.* audit records look the
    /// request up by this value.
    /// </summary>
    public required string ApprovalId { get; init; }

    /// <summary>
    /// Ties the approval to the request that raised it, so audit records for request, decision and
    /// execution can be joined.
    /// </summary>
    public required string CorrelationId { get; init; }

    /// <summary>
    /// Tool the action targets (e.g. <c>discord_send_message</c>). Recorded for
    /// cockpit display and for the executor to re-drive the right handler.
    /// </summary>
    public required string Tool { get; init; }

    /// <summary>
    /// Tool-specific verb paired with Tool; together they pick the handler the executor re-drives.
    /// </summary>
    public required string Action { get; init; }

    /// <summary>
    /// Hex-encoded SHA-256 of the canonical body the executor will re-drive.
    /// The cockpit displays the manifest by hash, and a forged client cannot
    /// substitute a different body between approval and execution, because the
    /// re-driven body must hash to exactly this value.
    /// </summary>
    public required string CanonicalActionHash { get; init; }

    /// <summary>
    /// Sorted snapshot of the canonicalised argument values (arg name to value
    /// string) the operator is approving. The cockpit prints the manifest from
    /// this, not from a separate client-supplied view, so only canonicalised
    /// values appear here, never raw input. Empty when the action carries no
    /// parsed arguments (e.g. a pass-through /api/v1/chat body).
    /// </summary>
    public required IReadOnlyDictionary<string, string> CanonicalisedArguments { get; init; }

    /// <summary>
    /// Carried for display and audit only; nothing in this record bounds or interprets its range.
    /// </summary>
    public int HostTrustScore { get; init; }

    /// <summary>
    /// Defaults to an empty array rather than null, so consumers can enumerate it without a null
    /// check.
    /// </summary>
    public IReadOnlyList<string> PolicyReasonCodes { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Start of the hold; ExpiresAt, when set, is measured against the same clock domain as this
    /// value.
    /// </summary>
    public required DateTimeOffset RequestedAt { get; init; }

    /// <summary>
    /// Defaults to Pending because Pending is value 0 in ApprovalStatus; an initialiser that omits
    /// Status yields a pending request.
    /// </summary>
    public ApprovalStatus Status { get; init; }

    /// <summary>
    /// When the hold-and-poll caller gives up. Null for events that return
    /// immediately; the daemon auto-expires pending approvals past this point.
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>
    /// Origin dimensions: persisted alongside the approval so cockpit and
    /// audit consumers can filter. The spine does not branch on these.
    /// </summary>
    public string? AgentId { get; init; }

    /// <summary>
    /// Stored as a string rather than TriggerSource, so values outside that enum survive
    /// round-tripping.
    /// </summary>
    public string? OriginTriggerSource { get; init; }

    /// <summary>
    /// Where the request came in; used only for filtering, never for decisions.
    /// </summary>
    public string? OriginChannel { get; init; }

    /// <summary>
    /// Sender identity as reported by the channel; recorded for audit filtering only.
    /// </summary>
    public string? OriginSender { get; init; }

    /// <summary>
    /// For <see cref="ApprovalStatus.Pending"/> network ApprovalRequests, the
    /// access the operator would grant if approved. Populated by the network
    /// approval layer; null for the act-now tools the spine has wired today.
    /// </summary>
    public AccessGrant? AccessGrant { get; init; }

    /// <summary>
    /// Persisted exec grant tiers (allow-always). Non-null whenever the
    /// request carried them, for audit trails and the future approval-row UI.
    /// Not consulted by the runner.
    /// </summary>
    public IReadOnlyList<string>? ExecGrantTiers { get; init; }

    /// <summary>
    /// Persisted workspace-write grant tiers (allow-always). Non-null whenever
    /// the request carried them. Not consulted by the runner.
    /// </summary>
    public IReadOnlyList<string>? WorkspaceGrantTiers { get; init; }

    /// <summary>
    /// Exec host.system.run folders this request read or wrote.
    /// Populated for every execute, even when the execute trips the static
    /// floor or repair and lands in <see cref="ApprovalStatus.Pending"/>,
    /// because the operator may click Allow always and the persisted grant
    /// must cover the same folder set the request just touched.
    /// </summary>
    public IReadOnlyList<string>? ExecAccessedFolders { get; init; }

    /// <summary>
    /// Hosts a host.system.run command line referenced as literal URL tokens.
    /// Audit and persisted grants carry the hosts so network policy can reason
    /// about the outbound shape.
    /// </summary>
    public IReadOnlyList<string>? ExecAccessedDomains { get; init; }
}
