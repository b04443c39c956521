/*
 * Immutable records describing a session's tool inventory: a result with availability, an optional
 * error, notices, and tools arranged in labeled groups.
 */
namespace NorvaNo.GatewayServer.Chat;

/// <summary>
/// Severity is a plain string, so no fixed set of levels is enforced here.
/// </summary>
public sealed record SessionToolsNotice(string Id, string Severity, string Message);

/// <summary>
/// Everything but Id and Status may be null.
/// </summary>
public sealed record SessionToolsGroupTool(
    string Id,
    string? Label,
    string? Description,
    string? Source,
    string? RiskLevel,
    IReadOnlyList<string>? DefaultProfiles,
    IReadOnlyList<string>? AllowedChannelPolicies,
    IReadOnlyList<string>? Categories,
    string Status);

public sealed record SessionToolsGroup(
    string Id,
    string Label,
    string? Source,
    IReadOnlyList<SessionToolsGroupTool> Tools);

/// <summary>
/// Notices and Groups are declared non-null, unlike Error and the labels.
/// </summary>
public sealed record SessionToolsResult(
    bool Available,
    string? Error,
    string? RuntimeLabel,
    string? ExecutionContext,
    IReadOnlyList<SessionToolsNotice> Notices,
    IReadOnlyList<SessionToolsGroup> Groups);
