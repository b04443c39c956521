using System.Text.RegularExpressions;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// What the installed OpenClaw reports about itself, cached per process and install mode.
/// </summary>
public static partial class OpenClawSchemaCache
{
    private static readonly object s_lock = new();
    private static readonly Dictionary<OpenClawInstallMode, string?> s_versions = new();

    /// <summary>
    /// The installed OpenClaw version (<c>openclaw --version</c>, first dotted number), or null
    /// when no CLI answers. A null answer is not cached, so an install made later is seen.
    /// </summary>
    public static string? GetInstalledOpenClawVersion(OpenClawInstallMode mode)
    {
        lock (s_lock)
        {
            if (s_versions.TryGetValue(mode, out var cached))
                return cached;
        }

        var (success, _, output) = OpenClawCli.Run(mode, ["--version"], timeoutMs: 10000);
        var match = success ? DottedVersion().Match(output) : Match.Empty;
        if (!match.Success)
            return null;

        lock (s_lock)
            s_versions[mode] = match.Groups["v"].Value;
        return match.Groups["v"].Value;
    }

    internal static void Invalidate()
    {
        lock (s_lock)
            s_versions.Clear();
    }

    [GeneratedRegex(@"v?(?<v>\d+(?:\.\d+)+)")]
    private static partial Regex DottedVersion();
}
