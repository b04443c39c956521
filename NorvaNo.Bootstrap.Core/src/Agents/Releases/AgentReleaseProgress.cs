/*
 * Progress update for a release operation: stage, message, optional byte counts, and resolved
 * selection.
 */
namespace NorvaNo.Bootstrap.Core.Agents.Releases;

public sealed record AgentReleaseProgress(
    string AgentId,
    AgentReleaseProgressStage Stage,
    string Message,
    long? BytesReceived = null,
    long? TotalBytes = null,
    AgentReleaseSelection? Selection = null);
