using System;
using System.IO;

namespace NorvaNo.Uninstaller.Services;

/// <summary>
/// A confirmed uninstall target: where NorvaNo is installed, where
/// its data lives, and whether this copy of the uninstaller was
/// relaunched from a temporary location.
/// <c>InstallDir</c> is <c>null</c> when no install directory
/// could be resolved.
/// </summary>
internal sealed record UninstallOptions(
    string?  InstallDir,
    string   DataRoot,
    bool     Relaunched,
    // "--check-plan": build the uninstall plan and exit
    // without touching the machine.
    bool     CheckPlanOnly = false)
{
    /// <summary>
    /// Parses the command line. An explicit <c>--from</c> always wins;
    /// otherwise the install directory is derived from the
    /// uninstaller's own location. Without <c>--data-dir</c> the
    /// default data directory is used.
    /// </summary>
    public static UninstallOptions Parse(string[] args)
    {
        string? from = null;
        string? dataDir = null;
        var relaunched = false;
        var checkPlanOnly = false;

        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                // A value flag in last position has no value, so it matches no case. It is
                // ignored, as are unknown arguments.
                case "--from" when i + 1 < args.Length:
                    // The pre-increment consumes the next argument as the value, so it is not
                    // examined again as a flag.
                    from = args[++i];
                    break;
                case "--data-dir" when i + 1 < args.Length:
                    dataDir = args[++i];
                    break;
                case "--relaunched":
                    relaunched = true;
                    break;
                case CheckPlanFlag:
                    checkPlanOnly = true;
                    break;
            }
        }

        from ??= ResolveInstallDirFromExeLocation();
        // When --data-dir is absent the default data directory is used. An explicit --from was
        // kept by the line above.
        dataDir ??= Bootstrap.Core.Environment.OpenClawService.GetNorvaNoDataDirectory();

        // Both paths are made absolute now, against the current directory, so later prefix checks
        // compare full paths. An unresolved install directory stays null.
        return new UninstallOptions(
            from is null ? null : Path.GetFullPath(from),
            Path.GetFullPath(dataDir),
            relaunched,
            checkPlanOnly);
    }

    public const string CheckPlanFlag = "--check-plan";

    /// <summary>
    /// When the uninstaller's own directory is named <c>uninstall</c>,
    /// returns the directory above it as the install directory;
    /// otherwise returns <c>null</c>.
    /// </summary>
    private static string? ResolveInstallDirFromExeLocation()
    {
        var processPath = Environment.ProcessPath;
        if (processPath is null) return null;

        var dir = Path.GetDirectoryName(processPath);
        if (dir is null) return null;
        if (!string.Equals(Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)), "uninstall", StringComparison.OrdinalIgnoreCase))
            return null;

        // This can return null when the uninstall folder sits at a drive root.
        return Path.GetDirectoryName(dir);
    }
}
