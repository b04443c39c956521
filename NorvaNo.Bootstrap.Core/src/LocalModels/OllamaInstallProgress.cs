namespace NorvaNo.Bootstrap.Core.LocalModels;

/// <summary>
/// One installer progress event. <see cref="Percent"/> is -1 when the phase has no percentage.
/// </summary>
public sealed record OllamaInstallProgress(OllamaInstallPhase Phase, int Percent, string Message);
