namespace NorvaNo.Bootstrap.Core.LocalModels;

/// <summary>
/// Phases reported by <see cref="OllamaInstaller"/>; <see cref="Completed"/> and
/// <see cref="Failed"/> end an install.
/// </summary>
public enum OllamaInstallPhase
{
    Download,
    Extract,
    Verify,
    Install,
    Takeover,
    StartServer,
    Completed,
    Failed
}
