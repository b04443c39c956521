using NorvaNo.GatewayServer.Configuration;

namespace NorvaNo.GatewayServer.Cost.PromptCache;

/// <summary>
/// Read-only projection of the prompt-cache settings singleton. String-keyed enums keep the wire
/// schema stable against internal numbering.
/// </summary>
public sealed record PromptCacheSettingsDto
{
    public required string Mode { get; init; }
    public string? ManualRetention { get; init; }
    public required bool KeepWarmEnabled { get; init; }
    public required bool KillSwitchEngaged { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }

    /// <summary>
    /// Mode uses the enum's name rather than its number, and ManualRetention uses its config value,
    /// so renumbering the enums does not change the wire values; a null retention stays null.
    /// </summary>
    public static PromptCacheSettingsDto From(PromptCacheSettingsDocument doc) => new()
    {
        Mode = doc.Mode.ToString(),
        ManualRetention = doc.ManualRetention?.ToConfigValue(),
        KeepWarmEnabled = doc.KeepWarmEnabled,
        KillSwitchEngaged = doc.KillSwitchEngaged,
        UpdatedAt = doc.UpdatedAt,
    };
}
