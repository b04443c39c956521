namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>The listing view of one agent config snapshot (no config body).</summary>
public sealed record ConfigSnapshotMetadata(
    string Id,
    DateTimeOffset CreatedAt,
    string Trigger,
    string? Label,
    string? OpenClawVersion,
    string? Agent = null);
