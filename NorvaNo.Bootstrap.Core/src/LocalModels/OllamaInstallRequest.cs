namespace NorvaNo.Bootstrap.Core.LocalModels;

/// <summary>
/// Input of <see cref="OllamaInstaller.InstallAsync"/>. A null <see cref="PinnedVersion"/> installs
/// the latest release.
/// </summary>
public sealed record OllamaInstallRequest
{
    public string? PinnedVersion { get; init; }

    public LinuxInstallPath LinuxPath { get; init; } = LinuxInstallPath.Primary;
}
