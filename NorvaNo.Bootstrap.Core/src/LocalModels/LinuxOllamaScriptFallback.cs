namespace NorvaNo.Bootstrap.Core.LocalModels;

/// <summary>
/// The opt-in Linux install through the vendor's install script, run as root through
/// <c>pkexec</c>. Offered only on a machine whose GPU has no working driver, because the script
/// can install that driver; the user must consent to <see cref="ConsentRisks"/> first.
/// </summary>
public static class LinuxOllamaScriptFallback
{
    /// <summary>The vendor install script.</summary>
    internal const string ScriptUrl = "https://ollama.com/install.sh";

    private const string ScriptFileName = "ollama-install.sh";

    private static readonly TimeSpan ScriptTimeout = TimeSpan.FromMinutes(30);

    /// <summary>What the script may do to the machine, shown before the user consents.</summary>
    public static IReadOnlyList<string> ConsentRisks { get; } =
    [
        "Runs a script downloaded from ollama.com with administrator (root) privileges.",
        "May add apt or dnf package repositories to the system.",
        "May install NVIDIA CUDA or AMD ROCm GPU drivers.",
        "May build kernel modules with dkms.",
        "May require a reboot before the GPU drivers are active.",
        "Installs Ollama system-wide (/usr/local/bin/ollama) and registers a systemd service.",
    ];

    /// <summary>The command a user can run by hand instead: download the script, then run it with sudo.</summary>
    public static string BuildManualCommand(string scriptPath) =>
        $"curl -fsSL {ScriptUrl} -o '{scriptPath}' && sudo sh '{scriptPath}'";

    /// <summary>
    /// Downloads the script into <paramref name="downloadsDirectory"/> and runs it through
    /// <c>pkexec</c>, passing the pinned version as <c>OLLAMA_VERSION</c>.
    /// </summary>
    public static async Task<(bool Success, string? Error)> RunAsync(
        IOllamaInstallerRunner runner,
        string downloadsDirectory,
        string? pinnedVersion,
        Action<OllamaInstallProgress> progress,
        CancellationToken ct)
    {
        var scriptPath = Path.Combine(downloadsDirectory, ScriptFileName);
        progress(new OllamaInstallProgress(OllamaInstallPhase.Download, 0, "Downloading the Ollama install script..."));
        if (!await runner.DownloadAsync(ScriptUrl, scriptPath,
                p => progress(new OllamaInstallProgress(OllamaInstallPhase.Download, p, "Downloading the Ollama install script...")), ct).ConfigureAwait(false))
        {
            return (false, "Failed to download " + ScriptUrl + ".");
        }

        // pkexec clears the environment, so the version is handed over through env(1).
        List<string> arguments = ["env"];
        if (!string.IsNullOrWhiteSpace(pinnedVersion))
        {
            arguments.Add("OLLAMA_VERSION=" + pinnedVersion);
        }

        arguments.AddRange(["sh", scriptPath]);

        progress(new OllamaInstallProgress(OllamaInstallPhase.Install, -1, "Running the Ollama install script (administrator approval required)..."));
        var (exitCode, output) = await runner.RunProcessAsync("pkexec", arguments, null, ScriptTimeout, true, ct).ConfigureAwait(false);
        if (exitCode != 0)
        {
            var tail = string.IsNullOrWhiteSpace(output) ? "(no output)" : output.Trim()[Math.Max(0, output.Trim().Length - 400)..];
            return (false, $"The install script exited with code {exitCode}: {tail}");
        }

        return (true, null);
    }
}
