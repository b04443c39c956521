namespace NorvaNo.GatewayServer.Approvals;

/// <summary>
/// The body the tray sends to approve or deny: the hash it showed, a reason and, when approving,
/// the grant scope ("Once" or "Persist") with the exec tier ("ExactArgv" or "AnyArgs") or the
/// workspace tier to keep.
/// </summary>
public sealed record ApprovalDecisionRequest
{
    public string? CanonicalActionHash { get; init; }
    public string? Reason { get; init; }
    public string? Scope { get; init; }
    public string? ProcessTier { get; init; }
    public string? WorkspaceTier { get; init; }
}
