namespace NorvaNo.Contracts.Chat;

/// <summary>
/// Lifecycle states for a ProposedAction.
///
/// Transition graph (non-terminal -> {terminal states}):
///   Proposed -> Submitted | Denied
///   Submitted -> Executed | Denied | Failed | Expired
///
/// The terminal states (Executed, Denied, Expired, Failed) are final.
/// Replay outcomes are recorded as separate AuditRecord entries.
/// </summary>
public enum ProposedActionStatus
{
    /// <summary>
    /// Implicit values: adding members anywhere but the end shifts stored integers.
    /// </summary>
    Proposed,

    Submitted,

    /// <summary>
    /// The agent's intent has been bound to an operator approval queue
    /// entry and the caller is hold-and-polling for resolution.
    /// </summary>
    PendingApproval,

    Executed,

    Denied,

    Failed,

    Expired,

    Pending,

    TimedOut,

    ExecutionFailed,
}
