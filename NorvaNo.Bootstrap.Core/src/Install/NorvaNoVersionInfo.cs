using System.Reflection;

namespace NorvaNo.Bootstrap.Core.Install;

/// <summary>
/// Single source of truth for NorvaNo's shipped version, read from the assembly's
/// AssemblyInformationalVersion.
/// </summary>
public static class NorvaNoVersionInfo
{
    /// <summary>
    /// Resolved once on first access and cached for the process lifetime.
    /// </summary>
    public static string DisplayVersion { get; } = ResolveDisplayVersion();

    private static string ResolveDisplayVersion()
    {
        var attr = typeof(NorvaNoVersionInfo).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>();
        var raw = attr?.InformationalVersion;
        // A missing or blank attribute falls back to "1.0.0" so the installed-apps entry always
        // has a version.
        if (string.IsNullOrWhiteSpace(raw))
            return "1.0.0";
        // Strip a '+' build-metadata suffix.
        int plus = raw.IndexOf('+');
        // Only a '+' past index 0 is cut, e.g. "2.3.1+abc123" becomes "2.3.1"; a leading '+'
        // leaves the string as is.
        return plus > 0 ? raw[..plus] : raw;
    }
}
