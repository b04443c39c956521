namespace NorvaNo.GatewayServer.Cost.HermesAuxModels;

/// <summary>Sanitized Hermes auxiliary model state. Never exposes credentials or raw config.</summary>
public sealed record HermesAuxModelsStatusDto
{
    public required bool HermesActive { get; init; }
    public required bool ConfigExists { get; init; }
    public required string ExpectedVersion { get; init; }
    public required string DetectedVersion { get; init; }
    /// <summary>
    /// Reported alongside both version strings so a client can show why support was judged false.
    /// </summary>
    public required bool VersionSupported { get; init; }
    /// <summary>Server-derived; null when unknown.</summary>
    public bool? TitleGenerationEnabled { get; init; }
    public required IReadOnlyList<HermesAuxTaskStatusDto> Tasks { get; init; }
    public required HermesAuxLocalDto Local { get; init; }
    public required bool HasOwnedConfig { get; init; }
    /// <summary>Running-safe apply is the common case for visible aux settings.</summary>
    public bool AppliesOnNextRestart { get; init; } = true;
}
