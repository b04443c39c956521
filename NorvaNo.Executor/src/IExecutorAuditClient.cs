/*
 * Defines the execution audit operations: committing an accepted attempt yields an
 * AcceptedExecutionAudit that the terminal commit requires, so the accepted record must be
 * committed first.
 */
using NorvaNo.ExecutorChannel;

namespace NorvaNo.Executor;

internal enum ExecutorAuthenticatedRequestKind
{
    Run,
    Health
}

/// <summary>Commits execution audit records for caller and capability attribution.</summary>
internal interface IExecutorAuditClient
{
    Task<AcceptedExecutionAudit?> CommitAcceptedAttemptAsync(
        CapabilityClaimsV1 claims,
        string encodedCapabilityEnvelope,
        CancellationToken cancellationToken);

    Task<bool> CommitTerminalAsync(
        CapabilityClaimsV1 claims,
        AcceptedExecutionAudit accepted,
        ExecutionTerminalOutcome outcome,
        ExecutionAuditReason reason,
        long durationMilliseconds,
        CancellationToken cancellationToken);

    /// <summary>
    /// Claims are nullable here, so a validation failure can be recorded without any claims.
    /// </summary>
    Task TryCommitValidationFailureAsync(
        ExecutionAuditReason reason,
        CapabilityClaimsV1? claims,
        CancellationToken cancellationToken);

    /// <summary>
    /// Records a count of rejections under one bucket start time instead of one record per
    /// rejection.
    /// </summary>
    Task<bool> CommitDirectRejectionSummaryAsync(
        ExecutionAuditReason reason,
        long bucketStartUnixMilliseconds,
        uint count,
        CancellationToken cancellationToken);
}
