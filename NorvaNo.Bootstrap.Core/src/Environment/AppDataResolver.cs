namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Resolves the NorvaNo data root for processes that take no <c>--data-dir</c>: the same rule
/// as <see cref="OpenClawService.GetNorvaNoDataDirectory"/> (NORVANO_DATA_DIR, else ~/.norvano).
/// </summary>
public static class AppDataResolver
{
    /// <summary>
    /// The data root. Development mode keeps the same root, since the logging library, the
    /// ControlApp and BootstrapOptions resolve it without the flag.
    /// </summary>
    public static string ResolveCore(bool developmentMode) => OpenClawService.GetNorvaNoDataDirectory();

    /// <summary>True when NORVANO_DEV_MODE equals "true", ignoring case.</summary>
    public static bool IsDevelopmentMode() =>
        string.Equals(
            System.Environment.GetEnvironmentVariable("NORVANO_DEV_MODE"),
            "true",
            StringComparison.OrdinalIgnoreCase);
}
