namespace NorvaNo.GatewayServer.Chat;

public sealed record SessionToolsNotice(string Id, string Severity, string Message);

/// <summary>
/// Description, Source, PluginId, ChannelId and Risk may be null; Tags is never null.
/// </summary>
public sealed record SessionToolsGroupTool(
    string Id,
    string Label,
    string? Description,
    string? Source,
    string? PluginId,
    string? ChannelId,
    string? Risk,
    IReadOnlyList<string> Tags,
    string OpenClawStatus);

public sealed record SessionToolsGroup(
    string Id,
    string Label,
    string? Source,
    IReadOnlyList<SessionToolsGroupTool> Tools);

/// <summary>
/// Available and Error are independent fields; nothing here ties Error to Available being false,
/// and Notices and Groups are non-nullable lists.
/// </summary>
public sealed record SessionToolsResult(
    bool Available,
    string? Error,
    string? AgentId,
    string? Profile,
    IReadOnlyList<SessionToolsNotice> Notices,
    IReadOnlyList<SessionToolsGroup> Groups);
