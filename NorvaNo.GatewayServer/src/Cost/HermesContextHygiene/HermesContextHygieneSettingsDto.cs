namespace NorvaNo.GatewayServer.Cost.HermesContextHygiene;

/// <summary>Macro-shape snapshot of the gateway-owned context hygiene policy document.</summary>
/// <remarks>
/// Nullable properties mirror <see cref="HermesContextHygieneSettingsDocument"/>: a null
/// value means the policy uses Hermes's built-in default for that field — the orchestrator
/// never writes a replacement default for a field the user hasn't pinned.
/// </remarks>
public sealed record HermesContextHygieneSettingsDto
{
    /// <summary>
    /// EnableHygiene is required and non-nullable, unlike the tuning fields, so a snapshot always
    /// states whether hygiene is on even when every other field is left at the Hermes default.
    /// </summary>
    public required bool EnableHygiene { get; init; }

    public double? Threshold { get; init; }

    public double? TargetRatio { get; init; }

    public int? ProtectFirstN { get; init; }

    public int? ProtectLastN { get; init; }

    public int? HardMessageLimit { get; init; }

    public DateTimeOffset UpdatedAt { get; init; }

    /// <summary>
    /// Copies field for field, so a null in the document stays null in the snapshot. No defaults
    /// are filled in here.
    /// </summary>
    public static HermesContextHygieneSettingsDto From(HermesContextHygieneSettingsDocument doc) => new()
    {
        EnableHygiene = doc.EnableHygiene,
        Threshold = doc.Threshold,
        TargetRatio = doc.TargetRatio,
        ProtectFirstN = doc.ProtectFirstN,
        ProtectLastN = doc.ProtectLastN,
        HardMessageLimit = doc.HardMessageLimit,
        UpdatedAt = doc.UpdatedAt,
    };
}
