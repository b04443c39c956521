using NorvaNo.Bootstrap.Core.Prerequisites;

namespace NorvaNo.Bootstrap.Core.LocalModels;

/// <summary>
/// Finds the Ollama install on this machine and says who owns it. An install recorded in
/// NorvaNo's install manifest (<see cref="OllamaInstallManifestStore"/>) whose binary still
/// exists is NorvaNo-managed and supervised; any other <c>ollama</c> binary (on PATH or in the
/// vendor's default locations) is foreign and only observed.
/// </summary>
public sealed class OllamaDetector
{
    /// <summary>The operating systems the installer and detector branch on.</summary>
    public enum DetectorOs
    {
        Windows,
        MacOs,
        Linux,
        Other
    }

    public OllamaDetector(string dataDirectory)
    {
        DataDirectory = dataDirectory ?? throw new ArgumentNullException(nameof(dataDirectory));
    }

    /// <summary>NorvaNo's data root, where the install manifest and downloads live.</summary>
    public string DataDirectory { get; }

    public async Task<OllamaDetectionResult> DetectAsync(CancellationToken ct)
    {
        var manifest = await OllamaInstallManifestStore.ReadAsync(DataDirectory, ct).ConfigureAwait(false);
        if (manifest is not null && File.Exists(manifest.BinaryPath))
        {
            return new OllamaDetectionResult(
                OllamaInstallKind.NorvaNoManaged,
                OllamaSupervisionMode.Supervised,
                manifest.BinaryPath,
                $"installed by NorvaNo ({manifest.Method}) at {manifest.BinaryPath}");
        }

        var foreign = PrerequisiteDetector.FindBinary("ollama") ?? WellKnownLocations().FirstOrDefault(File.Exists);
        if (foreign is not null)
        {
            return new OllamaDetectionResult(
                OllamaInstallKind.Foreign,
                OllamaSupervisionMode.External,
                foreign,
                $"found at {foreign}");
        }

        return new OllamaDetectionResult(OllamaInstallKind.NotInstalled, null, null, "Ollama was not found.");
    }

    private static IEnumerable<string> WellKnownLocations()
    {
        if (OperatingSystem.IsWindows())
        {
            var (found, location, _) = WindowsOllamaRegistry.FindUninstallKey();
            if (found && !string.IsNullOrWhiteSpace(location))
            {
                yield return Path.Combine(location, "ollama.exe");
            }

            yield return Path.Combine(WindowsOllamaRegistry.GetDefaultInstallDirectory(), "ollama.exe");
        }
        else if (OperatingSystem.IsMacOS())
        {
            yield return "/Applications/Ollama.app/Contents/Resources/ollama";
            yield return "/usr/local/bin/ollama";
            yield return "/opt/homebrew/bin/ollama";
        }
        else
        {
            yield return "/usr/local/bin/ollama";
            yield return "/usr/bin/ollama";
        }
    }
}
