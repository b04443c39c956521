namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>What NorvaNo recorded when it registered the supervisor as a background service.</summary>
public sealed record SupervisorServiceMarker(
    bool Registered,
    string? Mechanism,
    bool? LingerEnabled,
    DateTimeOffset? RegisteredUtc);
