/*
 * Statuses of a proposed action; an unset value reads as Proposed, the zero member.
 */
using NorvaNo.Contracts.Origin;
using NorvaNo.Contracts.Policy;
using NorvaNo.Contracts.Tools;

namespace NorvaNo.Contracts.Chat;

public enum ProposedActionStatus
{
    Proposed,
    Submitted,
    PendingApproval,
    Executed,
    Denied,
    Failed,
    Expired,
}
