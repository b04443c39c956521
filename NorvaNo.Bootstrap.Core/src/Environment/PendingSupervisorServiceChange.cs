namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>A queued background-service request, awaiting the maintenance host.</summary>
public sealed record PendingSupervisorServiceChange(
    string RequestId,
    SupervisorServiceAction Action,
    DateTimeOffset RequestedUtc);
