using System;
using System.IO;
using System.Text;

namespace NorvaNo.Bootstrap.Core.Install;

/// <summary>
/// .desktop writer for Linux app integration.
/// </summary>
public static class LinuxDesktopEntry
{
    /// <summary>Build the .desktop content for the given execution and icon paths.</summary>
    internal static string BuildContent(string execPath, string? iconPath)
    {
        var sb = new StringBuilder();
        // Each line ends in "\n" explicitly, so the file content does not depend on the platform
        // newline.
        sb.Append("[Desktop Entry]\n");
        sb.Append("Type=Application\n");
        sb.Append("Name=NorvaNo\n");
        sb.Append("Comment=Zero-trust execution gateway for AI agents\n");
        // Exec is always quoted, so a script path with spaces stays one argument.
        sb.Append($"Exec=\"{EscapeExec(execPath)}\"\n");
        sb.Append("Terminal=false\n");
        sb.Append("Categories=Utility;\n");
        // An Icon line is emitted only for a non-blank path; otherwise the key is left out.
        if (iconPath is not null && !string.IsNullOrWhiteSpace(iconPath))
            sb.Append($"Icon={iconPath}\n");

        return sb.ToString();
    }

    /// <summary>
    /// Path for the .desktop entry, always under ~/.local/share/applications/.
    /// Computed via Environment.SpecialFolder.UserProfile + Path.Combine, never literal concatenation.
    /// </summary>
    public static string GetDesktopFilePath()
    {
        var home = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        return Path.Combine([home, ".local", "share", "applications", "norvano.desktop"]);
    }

    /// <summary>
    /// Create the .desktop entry. No-op on non-Linux platforms.
    /// </summary>
    public static (bool ok, string? message) Create(string execPath, string? iconPath)
    {
        // Returns success off Linux so callers need no platform check of their own.
        if (!OperatingSystem.IsLinux()) return (true, null);

        try
        {
            var desktopPath = GetDesktopFilePath();
            var dir = Path.GetDirectoryName(desktopPath)!;
            // The applications folder may not yet exist for a new user, so it is created first;
            // this is a no-op when it exists.
            Directory.CreateDirectory(dir);

            var content = BuildContent(execPath, iconPath);
            // Overwrites any existing entry, so a repeat install replaces the launcher rather than
            // failing.
            File.WriteAllText(desktopPath, content);

            // Make executable (0755)
            try
            {
                // 0755 means owner read/write/execute, group and others read/execute. A failure
                // here is swallowed because the entry has already been written.
                File.SetUnixFileMode(desktopPath,
                    UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                                          | UnixFileMode.GroupRead | UnixFileMode.GroupExecute
                                          | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
            }
            catch { /* chmod failure is non-fatal */ }

            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Remove the .desktop entry on uninstall.
    /// </summary>
    public static void Delete()
    {
        // Mirrors Create, so uninstall on other platforms touches nothing.
        if (!OperatingSystem.IsLinux()) return;

        // Every error is swallowed, so uninstall never fails because of the launcher entry.
        try
        {
            var desktopPath = GetDesktopFilePath();
            if (File.Exists(desktopPath))
                File.Delete(desktopPath);
        }
        catch { /* Not found or already deleted */ }
    }

    /// <summary>Minimal Exec= escaping: escape backslashes and quotes for a quoted path.</summary>
    private static string EscapeExec(string path)
        => path.Replace("\\", "\\\\").Replace("\"", "\\\"");
}
