/*
 * Pairs an execution result with its terminal outcome and audit reason.
 */
using NorvaNo.Contracts.Tools;
using NorvaNo.ExecutorChannel;

namespace NorvaNo.Executor;

internal sealed record ObservedExecution(ExecutionResult Result, ExecutionTerminalOutcome Outcome, ExecutionAuditReason Reason);
