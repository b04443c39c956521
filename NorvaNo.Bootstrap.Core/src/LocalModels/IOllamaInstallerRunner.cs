namespace NorvaNo.Bootstrap.Core.LocalModels;

/// <summary>
/// The network, file, process and registry operations <see cref="OllamaInstaller"/> and
/// <see cref="LinuxOllamaScriptFallback"/> need; a seam so an install can be driven without
/// downloading or running anything.
/// </summary>
public interface IOllamaInstallerRunner
{
    /// <summary>True when a HEAD request to <paramref name="url"/> answers with a success status.</summary>
    Task<bool> HeadOkAsync(string url, CancellationToken ct);

    /// <summary>Downloads <paramref name="url"/> to <paramref name="destinationPath"/>, reporting 0-100.</summary>
    Task<bool> DownloadAsync(string url, string destinationPath, Action<int> progress, CancellationToken ct);

    Task ExtractTarZstAsync(string archivePath, string destinationDirectory, CancellationToken ct);

    Task ExtractTarGzAsync(string archivePath, string destinationDirectory, CancellationToken ct);

    Task ExtractZipAsync(string archivePath, string destinationDirectory, CancellationToken ct);

    bool FileExists(string path);

    void MakeExecutable(string path);

    void MoveDirectory(string sourceDirectory, string destinationDirectory);

    /// <summary>
    /// Runs <paramref name="fileName"/> with <paramref name="arguments"/> and waits up to
    /// <paramref name="timeout"/>. Output is the combined stdout and stderr when
    /// <paramref name="captureOutput"/> is set, else null. A timeout kills the process and gives -1.
    /// </summary>
    Task<(int ExitCode, string? Output)> RunProcessAsync(
        string fileName,
        IReadOnlyList<string> arguments,
        IReadOnlyDictionary<string, string>? environment,
        TimeSpan timeout,
        bool captureOutput,
        CancellationToken ct);

    AuthenticodeResult VerifyAuthenticode(string filePath, string requiredOrganization);

    void CreateMarkerFile(string path);

    (bool Found, string? InstallLocation, string? DisplayVersion) FindWindowsUninstallKey();

    /// <summary>Kills every process whose executable lies under <paramref name="directory"/>.</summary>
    void TryStopProcessesUnder(string? directory);

    void RemoveWindowsAutostart();
}
