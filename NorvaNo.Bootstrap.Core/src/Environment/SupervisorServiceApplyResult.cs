namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>The host's report on an applied background-service request.</summary>
public sealed record SupervisorServiceApplyResult(
    string RequestId,
    SupervisorServiceAction Action,
    string Status,
    string? Detail,
    bool ObservedRegistered,
    string? Mechanism,
    DateTimeOffset CompletedUtc);
