using System.Text.Json.Serialization;
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.GatewayServer.Cost.HermesContextHygiene;

/// <summary>
/// On-disk shape for the Hermes context-hygiene settings + owned-key
/// list. Persisted at <c>&lt;data-dir&gt;/hermes-context-hygiene.json</c>.
/// Snake-case serialised.
/// </summary>
public sealed record HermesContextHygieneSettingsDocument
{
    /// <summary>
    /// Always written, so a file saved with the defaults still records which format it uses.
    /// </summary>
    public string Schema { get; init; } = "hermes-context-hygiene/v1";
    public bool EnableHygiene { get; init; }
    /// <summary>
    /// The nullable tuning values stay out of the file when null, because null values are skipped
    /// on write, and they pass to the plan unchanged.
    /// </summary>
    public double? Threshold { get; init; }
    public double? TargetRatio { get; init; }
    public int? ProtectFirstN { get; init; }
    public int? ProtectLastN { get; init; }
    public int? HardMessageLimit { get; init; }
    /// <summary>
    /// Defaults to empty so Count in the save log and other callers work on a new document.
    /// </summary>
    public IReadOnlyList<HermesFailoverOwnedKey> OwnedKeys { get; init; } =
        Array.Empty<HermesFailoverOwnedKey>();
    public DateTimeOffset UpdatedAt { get; init; }

    /// <summary>
    /// Reconstructs the merge-engine plan input from the persisted
    /// settings.
    /// </summary>
    public HermesContextHygienePlan ToPlan() => new()
    {
        Enabled = EnableHygiene,
        Threshold = Threshold,
        TargetRatio = TargetRatio,
        ProtectFirstN = ProtectFirstN,
        ProtectLastN = ProtectLastN,
        HardMessageLimit = HardMessageLimit,
    };
}
