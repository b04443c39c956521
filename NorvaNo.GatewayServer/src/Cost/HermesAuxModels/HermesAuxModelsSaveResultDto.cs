/*
 * Reports the outcome of saving the Hermes auxiliary model settings back to the API caller.
 */
namespace NorvaNo.GatewayServer.Cost.HermesAuxModels;

public sealed record HermesAuxModelsSaveResultDto
{
    public required bool Saved { get; init; }
    public required string Outcome { get; init; }
    public string? Message { get; init; }
    public string? SnapshotId { get; init; }
    public required bool RestartRequired { get; init; }
    public required IReadOnlyList<string> Warnings { get; init; }
    public required IReadOnlyList<string> ValidationErrors { get; init; }
    public HermesAuxModelsSettingsDto? Settings { get; init; }

    /// <summary>
    /// Copies an apply result field for field: Saved mirrors Succeeded and Outcome is the enum's
    /// name as text. Settings is passed in separately by the caller and may be null.
    /// </summary>
    public static HermesAuxModelsSaveResultDto From(
        NorvaNo.Bootstrap.Core.Environment.HermesAuxModelApplyResult result,
        HermesAuxModelsSettingsDto? settings) =>
        new()
        {
            Saved = result.Succeeded,
            Outcome = result.Outcome.ToString(),
            Message = result.Message,
            SnapshotId = result.SnapshotId,
            RestartRequired = result.RestartRequired,
            Warnings = result.Warnings,
            ValidationErrors = result.ValidationErrors,
            Settings = settings,
        };
}
