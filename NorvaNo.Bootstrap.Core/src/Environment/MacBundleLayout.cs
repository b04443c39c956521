namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Where the install's components sit: beside each other in a plain install folder
/// (<c>&lt;install&gt;/&lt;component&gt;/</c>), or under <c>Contents/Resources/</c> of the
/// macOS product bundle <c>NorvaNo.app</c>.
/// </summary>
public static class MacBundleLayout
{
    public const string BundleName = "NorvaNo.app";

    /// <summary>True when <paramref name="appPath"/> is a .app bundle root (it has Contents/MacOS).</summary>
    public static bool IsProductBundleRoot(string appPath) =>
        !string.IsNullOrWhiteSpace(appPath)
        && Path.TrimEndingDirectorySeparator(appPath).EndsWith(".app", StringComparison.OrdinalIgnoreCase)
        && Directory.Exists(Path.Combine(appPath, "Contents", "MacOS"));

    /// <summary>
    /// A component folder under an install root: the bundle's Resources folder when the root is
    /// (or holds) the product bundle, else <c>&lt;root&gt;/&lt;component&gt;</c>.
    /// </summary>
    public static string ResolveComponentDirectoryFromInstallRoot(string installRoot, string component)
    {
        if (IsProductBundleRoot(installRoot))
            return Path.Combine(installRoot, "Contents", "Resources", component);

        var bundle = Path.Combine(installRoot, BundleName);
        if (IsProductBundleRoot(bundle))
            return Path.Combine(bundle, "Contents", "Resources", component);

        return Path.Combine(installRoot, component);
    }

    /// <summary>
    /// A component folder seen from a program's own folder: inside a bundle
    /// (<c>Contents/MacOS</c>) it is <c>Contents/Resources/&lt;component&gt;</c>, else a
    /// subfolder of the program's folder.
    /// </summary>
    public static string ResolveComponentDirectory(string appDir, string component)
    {
        var dir = Path.TrimEndingDirectorySeparator(appDir);
        if (string.Equals(Path.GetFileName(dir), "MacOS", StringComparison.Ordinal)
            && Path.GetDirectoryName(dir) is { } contents
            && string.Equals(Path.GetFileName(contents), "Contents", StringComparison.Ordinal))
        {
            return Path.Combine(contents, "Resources", component);
        }

        return Path.Combine(dir, component);
    }

    /// <summary>
    /// The bundled .NET runtime folder (<c>dotnet/</c>, holding the dotnet host) for a program in
    /// <paramref name="programDir"/>: beside it, one folder up (component subfolders), or in the
    /// bundle's Resources. Null when the install carries no runtime.
    /// </summary>
    public static string? ResolveDotNetRoot(string? programDir)
    {
        if (string.IsNullOrWhiteSpace(programDir))
            return null;

        var dir = Path.TrimEndingDirectorySeparator(programDir);
        var host = OperatingSystem.IsWindows() ? "dotnet.exe" : "dotnet";
        var candidates = new List<string>
        {
            Path.Combine(dir, "dotnet"),
            ResolveComponentDirectory(dir, "dotnet"),
            ResolveComponentDirectoryFromInstallRoot(dir, "dotnet"),
        };
        if (Path.GetDirectoryName(dir) is { } parent)
        {
            candidates.Add(Path.Combine(parent, "dotnet"));
            candidates.Add(ResolveComponentDirectoryFromInstallRoot(parent, "dotnet"));
        }

        return candidates.FirstOrDefault(c => File.Exists(Path.Combine(c, host)));
    }
}
