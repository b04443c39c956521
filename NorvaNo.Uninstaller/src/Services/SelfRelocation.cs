using System.Diagnostics;

namespace NorvaNo.Uninstaller.Services;

/// <summary>
/// Checks whether this copy of the uninstaller is running from inside
/// the install directory it may be about to delete, and if so copies
/// itself to a temp directory and relaunches from there.
/// A Windows process cannot delete the
/// directory holding its own executable, so this copy has to run from
/// somewhere else before the engine begins.
/// </summary>
internal static class SelfRelocation
{
    /// <summary>
    /// True when the running executable is located inside
    /// <paramref name="installDir"/>. A null install directory means
    /// there is nothing to relocate from.
    /// </summary>
    public static bool IsRunningFromInstallDir(string? installDir)
    {
        // A null install directory returns false.
        if (installDir is null) return false;

        var processPath = Environment.ProcessPath;
        if (processPath is null) return false;

        var fullInstall = Path.GetFullPath(installDir).TrimEnd(Path.DirectorySeparatorChar)
                          + Path.DirectorySeparatorChar;
        return Path.GetFullPath(processPath)
                   .StartsWith(fullInstall, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Copies the running executable into a fresh temp directory and
    /// starts that copy with the same target. Returns false when the
    /// copy or the launch fails.
    /// </summary>
    public static bool TryCopyToTempAndRelaunch(UninstallOptions options)
    {
        try
        {
            var processPath = Environment.ProcessPath;
            if (processPath is null || options.InstallDir is null) return false;

            var tempDir = Path.Combine(Path.GetTempPath(),
                              "NorvaNo-Uninstall-" + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(tempDir);

            var exeName = Path.GetFileName(processPath);
            var tempExe = Path.Combine(tempDir, exeName);
            File.Copy(processPath, tempExe, overwrite: true);

            // ArgumentList escapes each entry separately, so paths containing spaces arrive as
            // single arguments.
            var psi = new ProcessStartInfo
            {
                FileName        = tempExe,
                UseShellExecute = false,
                ArgumentList =
                {
                    "--from",       options.InstallDir,
                    "--data-dir",   options.DataRoot,
                    "--relaunched",
                }
            };

            var process = Process.Start(psi);
            // This only confirms the copy was started, not that it ran successfully.
            return process is not null;
        }
        catch
        {
            // Any exception from creating the folder, copying, or starting the process is reported
            // as false.
            return false;
        }
    }

    /// <summary>
    /// When this copy runs from the temp directory it was relocated to,
    /// schedules that directory for deletion. Fire and forget; a failure
    /// here is harmless, the OS cleans temp eventually.
    /// </summary>
    public static void ScheduleTempCleanup()
    {
        try
        {
            var processPath = Environment.ProcessPath;
            if (processPath is null) return;
            var dir = Path.GetDirectoryName(processPath);
            if (dir is null) return;

            // Only clean up when this actually runs from under the temp
            // directory, not from a real install directory or anywhere
            // else.
            var tempRoot = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar)
                           + Path.DirectorySeparatorChar;
            // Directories outside the temp root are never scheduled for deletion. The same
            // trailing-separator and case rules as above apply.
            if (!Path.GetFullPath(dir).StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase))
                return;

            NorvaNo.Bootstrap.Core.Uninstall.ScheduledDeletion.Schedule(dir);
        }
        catch
        {
            // Best effort.
        }
    }
}
