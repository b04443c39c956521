using NorvaNo.Contracts.Chat;

namespace NorvaNo.Contracts.Approvals;

/// <summary>
/// Operator resolution of an approval, returned by
/// <c>POST /api/v1/approvals/{id}/resolve</c>. The cockpit approval queue is
/// the single canonical approve path; Discord native cards render non-binding
/// buttons that POST here, so Approve/Deny from any surface converge on one
/// resolution handler.
///
/// On <c>Approved</c> the daemon has already re-driven the held action through
/// the spine using the persisted canonical body: <see cref="ReDrivenAction"/>
/// is the resulting <see cref="ProposedAction"/>. The executor recomputes the
/// canonical hash before binding, so the re-driven action passes through the
/// same dispatch path as a direct chat call.
/// </summary>
public sealed record ApprovalResolution
{
    /// <summary>
    /// Must match an issued ApprovalRequest.ApprovalId.
    /// </summary>
    public required string ApprovalId { get; init; }

    /// <summary>
    /// Holds a terminal status in practice; Pending here would describe no resolution at all.
    /// </summary>
    public required ApprovalStatus Resolution { get; init; }

    /// <summary>
    /// Hash the resolution applies to. For approved-and-executed actions this
    /// is the canonical hash the executor re-derived. The cockpit uses it to
    /// confirm the resolution targeted the manifest the operator approved.
    /// </summary>
    public required string CanonicalActionHash { get; init; }

    /// <summary>
    /// Operator-supplied free-form note (e.g. deny reason).
    /// Carried into the audit record for terminal events.
    /// </summary>
    public string? Reason { get; init; }

    /// <summary>
    /// Defaults to the time the record is built, in UTC, so a resolution created without this set
    /// stamps itself at construction.
    /// </summary>
    public DateTimeOffset ResolvedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Approve-with-grant scope: <see cref="AccessGrantScope.Once"/> bundles
    /// one execution, <see cref="AccessGrantScope.Persist"/> writes policy
    /// first. Absent on legacy single-shot approvals.
    /// </summary>
    public AccessGrantScope? Scope { get; init; }

    /// <summary>
    /// For <see cref="ApprovalStatus.Approved"/>: the resulting ProposedAction
    /// after the daemon re-drove it through the spine with the canonical body.
    /// Null on a Denied or Expired resolution.
    /// </summary>
    public ProposedAction? ReDrivenAction { get; init; }

    /// <summary>
    /// True when the resolve caller arrived after the approval already reached
    /// a terminal status (approved, denied, or expired). The daemon returns
    /// the existing resolution and does not re-notify the channel.
    /// </summary>
    public bool AlreadyResolved { get; init; }
}
