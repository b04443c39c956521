using System.Text.Json.Nodes;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// One saved agent config: the user-canonical openclaw.json subset (<see cref="UserConfig"/>) or,
/// for other agents, the raw file text (<see cref="RawText"/>).
/// </summary>
public sealed record OpenClawConfigSnapshotRecord
{
    public required string Id { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
    public required string Trigger { get; init; }
    public string? Label { get; init; }
    public string? OpenClawVersion { get; init; }

    /// <summary>The agent the snapshot belongs to; null for OpenClaw.</summary>
    public string? Agent { get; init; }

    public JsonObject? UserConfig { get; init; }
    public string? RawText { get; init; }
}
