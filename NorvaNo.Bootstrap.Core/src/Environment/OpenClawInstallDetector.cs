/*
 * Works out how OpenClaw was installed by checking the user's filesystem and PATH for known
 * artifacts. DetectInstallMode gathers those facts through ProbeArtifacts and passes them to
 * Classify, which decides from the flags alone and touches no disk. HasInstallArtifacts answers
 * only whether any install evidence exists.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace NorvaNo.Bootstrap.Core.Environment;

public static class OpenClawInstallDetector
{
    public static OpenClawInstallMode DetectInstallMode()
    {
        return Classify(ProbeArtifacts());
    }

    /// <summary>
    /// Checks run in a fixed priority order, and the first match wins. For example, if openclaw is
    /// on PATH and openclaw.json exists, the result is NpmGlobal. If openclaw is on PATH and there
    /// is no config, the result is Script.
    /// </summary>
    public static OpenClawInstallMode Classify(OpenClawInstallArtifacts artifacts)
    {
        ArgumentNullException.ThrowIfNull(artifacts);

        if (artifacts.DockerComposeConfigExists)
        {
            return OpenClawInstallMode.DockerCompose;
        }

        if (artifacts.NpmGlobalBinaryExists)
        {
            return OpenClawInstallMode.NpmGlobal;
        }

        if (artifacts.CommandAvailableOnPath)
        {
            if (artifacts.NpmGlobalConfigExists)
            {
                return OpenClawInstallMode.NpmGlobal;
            }

            return OpenClawInstallMode.Script;
        }

        if (artifacts.ScriptBinaryExists)
        {
            return OpenClawInstallMode.Script;
        }

        return OpenClawInstallMode.Unknown;
    }

    public static bool HasInstallArtifacts(string? binaryPath = null)
    {
        // A non-blank binaryPath counts as an install even if no file exists there. Otherwise a
        // binary found by the resolver is enough, and only then is the compose config checked.
        if (!string.IsNullOrWhiteSpace(binaryPath)
            || OpenClawBinaryResolver.FindBinary(OpenClawInstallMode.Unknown) is not null)
        {
            return true;
        }

        var userProfile = global::System.Environment.GetFolderPath(global::System.Environment.SpecialFolder.UserProfile);
        var dockerComposeConfig = Path.Combine(userProfile, ".openclaw", "docker", "docker-compose.yml");
        return File.Exists(dockerComposeConfig);
    }

    internal static OpenClawInstallArtifacts ProbeArtifacts()
    {
        var userProfile = global::System.Environment.GetFolderPath(global::System.Environment.SpecialFolder.UserProfile);
        // Stays null off Windows, so the AppData config check below is skipped.
        var appData = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? global::System.Environment.GetFolderPath(global::System.Environment.SpecialFolder.ApplicationData)
            : null;

        return new OpenClawInstallArtifacts
        {
            DockerComposeConfigExists = File.Exists(
                Path.Combine(userProfile, ".openclaw", "docker", "docker-compose.yml")),
            NpmGlobalBinaryExists = OpenClawBinaryResolver.GetNpmGlobalCandidatePaths()
                .Any(File.Exists),
            CommandAvailableOnPath = OpenClawBinaryResolver.IsCommandAvailable("openclaw"),
            NpmGlobalConfigExists = File.Exists(Path.Combine(userProfile, ".openclaw", "openclaw.json"))
                || (!string.IsNullOrWhiteSpace(appData)
                    && File.Exists(Path.Combine(appData, "openclaw", "openclaw.json"))),
            ScriptBinaryExists = OpenClawBinaryResolver.GetScriptCandidatePaths().Any(File.Exists),
        };
    }
}
