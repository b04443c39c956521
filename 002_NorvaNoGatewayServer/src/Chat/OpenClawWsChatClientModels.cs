namespace NorvaNo.GatewayServer.Chat;

/// <summary>Wire shapes for GET /api/models and POST /api/models/active (PRF-006).</summary>
public sealed record ChatModelItem(
    string Id,
    string Name,
    string Provider,
    bool? Reasoning,
    bool? Available,
    long? ContextWindow);

/// <summary>
/// When Available is false, Error carries the reason and Models is expected to be empty.
/// </summary>
public sealed record ChatModelsResult(
    bool Available,
    string? Error,
    IReadOnlyList<ChatModelItem> Models);

/// <summary>
/// Applied false with a PendingReason means the switch is accepted but not yet in effect.
/// </summary>
public sealed record SetModelResult(
    bool Applied,
    string? PendingReason,
    string? ResolvedProvider,
    string? ResolvedModel,
    string? Error);
