/*
 * Records that report the Hermes auxiliary model state to callers and describe the outcome of
 * saving those settings. The status record holds one task record per auxiliary task and one record
 * for the local provider. The save result can be built with From, which copies fields from an
 * apply result in the bootstrap core and attaches the settings it is given.
 */
namespace NorvaNo.GatewayServer.Cost.HermesAuxModels;

/// <summary>Sanitized status for one Hermes auxiliary task.</summary>
public sealed record HermesAuxTaskStatusDto
{
    public required string Task { get; init; }
    public required string DisplayName { get; init; }
    public required bool UsesMainModel { get; init; }
    public string? Provider { get; init; }
    public string? Model { get; init; }
    public required string Source { get; init; }
    public required IReadOnlyList<string> Capabilities { get; init; }
}

/// <summary>Sanitized status for the NorvaNo local Hermes provider contribution.</summary>
public sealed record HermesAuxLocalDto
{
    public required bool Detected { get; init; }
    public required bool Owned { get; init; }
    public string? Model { get; init; }
}

/// <summary>Sanitized Hermes auxiliary model state. Never exposes credentials or raw config.</summary>
public sealed record HermesAuxModelsStatusDto
{
    public required bool HermesActive { get; init; }
    public required bool ConfigExists { get; init; }
    public required string ExpectedVersion { get; init; }
    public required string DetectedVersion { get; init; }
    public required bool VersionSupported { get; init; }
    /// <summary>Server-derived; null when unknown.</summary>
    public bool? TitleGenerationEnabled { get; init; }
    /// <summary>
    /// Holds one entry per auxiliary task, each carrying its own provider, model, source and
    /// capability list.
    /// </summary>
    public required IReadOnlyList<HermesAuxTaskStatusDto> Tasks { get; init; }
    public required HermesAuxLocalDto Local { get; init; }
    public required bool HasOwnedConfig { get; init; }
    /// <summary>Running-safe apply is the common case for visible aux settings.</summary>
    public bool AppliesOnNextRestart { get; init; } = true;
}

public sealed record HermesAuxModelsSaveResultDto
{
    public required bool Saved { get; init; }
    /// <summary>
    /// Holds the name of the apply outcome enum member as text, produced by ToString in From, so
    /// callers compare strings rather than enum values.
    /// </summary>
    public required string Outcome { get; init; }
    public string? Message { get; init; }
    public string? SnapshotId { get; init; }
    public required bool RestartRequired { get; init; }
    public required IReadOnlyList<string> Warnings { get; init; }
    public required IReadOnlyList<string> ValidationErrors { get; init; }
    public HermesAuxModelsSettingsDto? Settings { get; init; }

    /// <summary>
    /// Maps an apply result field by field: Succeeded becomes Saved and the other fields keep their
    /// names. The settings argument is attached as given, so Settings stays null when the caller
    /// passes null.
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
