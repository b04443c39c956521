namespace NorvaNo.Bootstrap.Core.Prerequisites;

/// <summary>
/// The npm prefix NorvaNo installs OpenClaw into on macOS and Linux
/// (<c>&lt;data&gt;/runtime/npm-global</c>), so no system-wide npm prefix is needed.
/// </summary>
public static class ManagedOpenClawNpmEnvironment
{
    public static string GetPrefix(string? dataDir = null) =>
        Path.Combine(dataDir ?? Environment.OpenClawService.GetNorvaNoDataDirectory(), "runtime", "npm-global");

    /// <summary>The openclaw CLI under the managed prefix (it may not exist).</summary>
    public static string GetCliPath(string? dataDir = null) =>
        Path.Combine(GetPrefix(dataDir), "bin", "openclaw");
}
