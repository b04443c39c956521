using Microsoft.Win32;

namespace NorvaNo.Bootstrap.Core.Install;

/// <summary>
/// The per-user Add/Remove Programs entry (HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\NorvaNo).
/// </summary>
public static class WindowsInstallRegistration
{
    public const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\NorvaNo";

    public static (bool ok, string? message) Write(InstallRegistrationInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);
        if (!OperatingSystem.IsWindows())
            return (false, "Add/Remove Programs registration exists only on Windows.");
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(UninstallKeyPath, writable: true);
            key.SetValue("DisplayName", info.DisplayName);
            key.SetValue("DisplayVersion", info.DisplayVersion);
            key.SetValue("Publisher", info.Publisher);
            key.SetValue("InstallLocation", info.InstallLocation);
            key.SetValue("DisplayIcon", info.DisplayIcon);
            key.SetValue("UninstallString", info.UninstallString);
            key.SetValue("QuietUninstallString", info.UninstallString + " --quiet");
            // EstimatedSize is in KiB.
            key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, info.EstimatedSizeBytes / 1024), RegistryValueKind.DWord);
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>Total size of the files under <paramref name="directory"/>; 0 when it is missing.</summary>
    public static long ComputeDirectorySizeBytes(string directory)
    {
        if (!Directory.Exists(directory)) return 0;
        long total = 0;
        foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
        {
            try { total += new FileInfo(file).Length; } catch (IOException) { }
        }
        return total;
    }
}
