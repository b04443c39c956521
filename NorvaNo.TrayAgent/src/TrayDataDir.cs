namespace NorvaNo.TrayAgent;

using NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Resolves the data root for the TrayAgent process: the <c>--data-dir</c>
/// CLI argument when given, else the platform data root from
/// <see cref="AppDataResolver"/> (development mode included).
/// </summary>
internal static class TrayDataDir
{
    public static string Resolve(string[] args) => ParseDataDir(args) ?? AppDataResolver.ResolveCore(
        AppDataResolver.IsDevelopmentMode());

    /// <summary>
    /// Returns the value of a <c>--data-dir</c> CLI argument, or <c>null</c>
    /// when absent.
    /// </summary>
    public static string? ParseDataDir(string[] args)
    {
        // The loop stops one short of the end, so a trailing "--data-dir" with no value is ignored
        // and gives null; when the flag repeats, the first one wins.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "--data-dir")
                return args[i + 1];
        }
        return null;
    }
}
