/*
 * Declares the executor's fixed log events as LoggerMessage partial methods, whose bodies the
 * logging source generator emits. Event ids run from 1 to 10. Lifecycle steps and committed audit
 * receipts log at Information. Rejections before verification, during preparation, at capability
 * consumption and at scope validation log at Warning.
 */
using Microsoft.Extensions.Logging;
using NorvaNo.Executor.Authorization;
using NorvaNo.ExecutorChannel;

namespace NorvaNo.Executor;

/// <summary>
/// The executor's log lines. None carries a key, body, path or parameter value; capability ids are
/// the public hex form only.
/// </summary>
internal static partial class ExecutorLog
{
    [LoggerMessage(EventId = 1, Level = LogLevel.Information, Message = "Executor bootstrap consumed for transport {Transport}")]
    public static partial void BootstrapConsumed(ILogger logger, ChannelTransportKind transport);

    [LoggerMessage(EventId = 2, Level = LogLevel.Information, Message = "Executor transport {Transport} bound")]
    public static partial void TransportBound(ILogger logger, ChannelTransportKind transport);

    [LoggerMessage(EventId = 3, Level = LogLevel.Information, Message = "Executor audit client ready")]
    public static partial void AuditClientReady(ILogger logger);

    [LoggerMessage(EventId = 4, Level = LogLevel.Information, Message = "Executor stopping")]
    public static partial void Stopping(ILogger logger);

    /// <summary>
    /// SuppressedBefore is the count of similar lines a log gate withheld before this one, so a
    /// burst of rejections logs a single line with that count.
    /// </summary>
    [LoggerMessage(EventId = 5, Level = LogLevel.Warning, Message = "Executor request rejected before verification: {Reason} ({SuppressedBefore} similar lines suppressed before)")]
    public static partial void PreVerificationRejected(ILogger logger, string reason, long suppressedBefore);

    [LoggerMessage(EventId = 6, Level = LogLevel.Warning, Message = "Executor request preparation rejected: {Failure}")]
    public static partial void PreparationRejected(ILogger logger, ExecutorAuthorizationFailure failure);

    /// <summary>
    /// The parameter order differs from the message's order. Placeholders bind to parameters by
    /// name, so Result and CapabilityId still fill their own slots.
    /// </summary>
    [LoggerMessage(EventId = 7, Level = LogLevel.Warning, Message = "Executor capability {CapabilityId} not consumed: {Result}")]
    public static partial void CapabilityConsumptionRejected(ILogger logger, CapabilityConsumptionResult result, string capabilityId);

    [LoggerMessage(EventId = 8, Level = LogLevel.Warning, Message = "Executor scope validation rejected: {Failure}")]
    public static partial void ScopeValidationRejected(ILogger logger, ExecutorAuthorizationFailure failure);

    [LoggerMessage(EventId = 9, Level = LogLevel.Information, Message = "Executor accepted attempt committed for capability {CapabilityId}")]
    public static partial void AcceptedAttemptCommitted(ILogger logger, string capabilityId);

    /// <summary>
    /// Outcome and Reason are the enum values sent in the terminal receipt, logged by name.
    /// </summary>
    [LoggerMessage(EventId = 10, Level = LogLevel.Information, Message = "Executor terminal result committed for capability {CapabilityId}: {Outcome} ({Reason})")]
    public static partial void TerminalCommitted(ILogger logger, string capabilityId, ExecutionTerminalOutcome outcome, ExecutionAuditReason reason);
}
