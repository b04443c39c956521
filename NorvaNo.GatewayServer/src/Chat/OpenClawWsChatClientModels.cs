namespace NorvaNo.GatewayServer.Chat;

/// <summary>Wire shapes for GET /api/models and POST /api/models/active.</summary>
public sealed record ChatModelItem(
    string Id,
    string? Title,
    string Provider,
    bool? Default,
    bool PinnedSelectable,
    long? ContextWindow);

/// <summary>
/// When Available is false, Reason says why and Models is expected to be empty.
/// </summary>
public sealed record ChatModelsResult(
    bool Available,
    string? Reason,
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
