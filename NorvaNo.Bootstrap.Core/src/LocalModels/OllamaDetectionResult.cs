namespace NorvaNo.Bootstrap.Core.LocalModels;

/// <summary>
/// What <see cref="OllamaDetector.DetectAsync"/> found. <see cref="Mode"/> is null when Ollama is
/// not installed; <see cref="Detail"/> says where the install was found, for the UI.
/// </summary>
public sealed record OllamaDetectionResult(
    OllamaInstallKind Kind,
    OllamaSupervisionMode? Mode,
    string? BinaryPath,
    string Detail);
