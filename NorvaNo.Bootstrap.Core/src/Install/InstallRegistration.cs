using System;
using System.IO;

namespace NorvaNo.Bootstrap.Core.Install;

/// <summary>
/// Stable on-disk location of the uninstaller inside a platform install, and the
/// single OS-native touch after a successful <c>install</c>: on Windows the unified
/// Start Menu + QuietUninstallString registration, on Linux a .desktop launcher entry.
/// </summary>
public static class InstallRegistration
{
    public const string UninstallDirectoryName = "uninstall";
    public const string UninstallerExeNameWindows = "NorvaNo.Uninstaller.exe";
    public const string UninstallerExeNameUnix = "NorvaNo.Uninstaller";

    /// <summary>Compute the uninstaller executable path within a given install directory.</summary>
    public static string GetUninstallerPath(string installDir) =>
        Path.Combine(installDir, UninstallDirectoryName,
            OperatingSystem.IsWindows() ? UninstallerExeNameWindows : UninstallerExeNameUnix);

    /// <summary>
    /// Perform OS-native registration after a successful install.
    /// macOS: no-op.
    /// Windows: Start Menu shortcut + Add/Remove Programs (HKCU) via the unified registration path.
    /// Linux: XDG .desktop launcher entry.
    /// </summary>
    public static (bool ok, string? message) RegisterAfterInstall(string installDir)
    {
        try
        {
            if (OperatingSystem.IsWindows())
                return RegisterWindows(installDir);
            if (OperatingSystem.IsLinux())
                return RegisterLinux(installDir);

            // macOS: nothing to register.
            return (true, null);
        }
        catch (Exception ex)
        {
            // Any exception from the per-platform registration turns into a failed result carrying
            // only its message, so this method never throws to the caller.
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Writes the Start Menu shortcut + HKCU Uninstall entry. Skipped (not failed) when the
    /// layout isn't a published one, e.g. a dev install into a scratch directory.
    /// </summary>
    private static (bool ok, string? message) RegisterWindows(string installDir)
    {
        // The published layout puts NorvaNo.exe and uninstall/NorvaNo.Uninstaller.exe in the same folder.
        var norvaNoExe = Path.Combine(installDir, "NorvaNo.exe");
        var uninstallExe = GetUninstallerPath(installDir);

        // Both files must exist; without either one the shortcut or the uninstall entry would
        // point at nothing, so the step is skipped and still reported as ok.
        if (!File.Exists(norvaNoExe) || !File.Exists(uninstallExe))
            return (true, "Skipped OS registration: published layout not found (dev install).");

        // Failures are collected rather than returned early, so a broken shortcut still lets the
        // installed-apps entry be written, and the reverse.
        var failures = new System.Collections.Generic.List<string>();

        var (shortcutOk, shortcutMsg) = StartMenuShortcut.Create(norvaNoExe, installDir, norvaNoExe);
        if (!shortcutOk)
            failures.Add("Start Menu shortcut: " + shortcutMsg);

        var (regOk, regMsg) = WindowsInstallRegistration.Write(new InstallRegistrationInfo(
            "NorvaNo",
            NorvaNoVersionInfo.DisplayVersion,
            "NorvaNo",
            installDir,
            norvaNoExe,
            "\"" + uninstallExe + "\"",
            WindowsInstallRegistration.ComputeDirectorySizeBytes(installDir))
        );
        if (!regOk)
            failures.Add("Installed-apps entry: " + regMsg);

        // Multiple failures are joined with "; ", e.g. "Start Menu shortcut: x; Installed-apps
        // entry: y".
        return failures.Count == 0 ? (true, null) : (false, string.Join("; ", failures));
    }

    /// <summary>
    /// Write the XDG .desktop launcher entry after a successful Linux install.
    /// </summary>
    private static (bool ok, string? message) RegisterLinux(string installDir)
    {
        // Script entry: installDir/norvano.sh
        var scriptPath = Path.Combine(installDir, "norvano.sh");
        // The launcher needs the script as its Exec target; without it registration is skipped and
        // counted as success.
        if (!File.Exists(scriptPath))
            return (true, "Skipped OS registration: norvano.sh not found (dev install).");

        var iconPath = Path.Combine(installDir, "Resources", "norvano-icon.ico");
        // A missing icon is not an error; the entry is written without an Icon line.
        var (ok, msg) = LinuxDesktopEntry.Create(scriptPath, File.Exists(iconPath) ? iconPath : null);
        return ok ? (true, null) : (false, ".desktop entry: " + msg);
    }
}
