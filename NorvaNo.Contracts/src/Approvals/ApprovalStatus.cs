namespace NorvaNo.Contracts.Approvals;

/// <summary>
/// Lifecycle state of an ApprovalRequest.
///
/// Transitions are pending-to-terminal only (approved, denied, or expired);
/// terminal states are final and refractory. Expiration is enforced both on
/// access and by a daemon sweep while the serve loop runs.
/// </summary>
public enum ApprovalStatus
{
    /// <summary>
    /// Pending is 0 and therefore the default for any new ApprovalRequest.
    /// </summary>
    Pending = 0,
    /// <summary>
    /// Terminal; ApprovalResolution.ReDrivenAction is set only in this state.
    /// </summary>
    Approved = 1,
    Denied = 2,
    /// <summary>
    /// Terminal; reached by timeout, not by an operator decision.
    /// </summary>
    Expired = 3,
}
