/*
 * Maps a component name to the LogRetentionProfile its logging setup should use. A static,
 * case-insensitive dictionary holds one profile per listed utility. For validates the name, looks
 * it up, and falls back to Default for any unlisted name. The table is built once and then only
 * read, so every caller asking for the same name gets the same shared instance. Only setupwizard,
 * uninstaller and walkthrough set PerRun, and only clientlogs raises the floor to Warning.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace NorvaNo.Logging;

/// <summary>
/// The one declaration, per utility, of its log retention budget: the floor a call site
/// must reach to be recorded and the rolling-file caps its sink enforces.
/// </summary>
public static class LogRetentionProfiles
{
    /// <summary>
    /// Must stay declared above Table and Default, because static initializers run in textual
    /// order; declared below them, those entries would read TimeSpan.Zero. The mcpbridge, mcpproxy
    /// and clientlogs entries use seven days instead.
    /// </summary>
    private static readonly TimeSpan FourteenDays = TimeSpan.FromDays(14);

    /// <summary>
    /// OrdinalIgnoreCase lets "GatewayServer" and "gatewayserver" reach the same entry. The entries
    /// use indexer initializers, so a repeated key, even one differing only by case, silently
    /// replaces the earlier entry instead of throwing. Sizes are int products, for example 20 *
    /// 1024 * 1024 = 20,971,520 bytes, widened to long.
    /// </summary>
    private static readonly Dictionary<string, LogRetentionProfile> Table =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["gatewayserver"] = new(
                DefaultFloor: LogLevel.Information,
                FileSizeLimitBytes: 20 * 1024 * 1024,
                RetainedFileCountLimit: 10,
                RetainedFileTimeLimit: FourteenDays),

            ["executor"] = new(
                DefaultFloor: LogLevel.Information,
                FileSizeLimitBytes: 10 * 1024 * 1024,
                RetainedFileCountLimit: 5,
                RetainedFileTimeLimit: FourteenDays),

            ["mcpbridge"] = new(
                DefaultFloor: LogLevel.Information,
                FileSizeLimitBytes: 5 * 1024 * 1024,
                RetainedFileCountLimit: 4,
                RetainedFileTimeLimit: TimeSpan.FromDays(7)),

            ["mcpproxy"] = new(
                DefaultFloor: LogLevel.Information,
                FileSizeLimitBytes: 5 * 1024 * 1024,
                RetainedFileCountLimit: 4,
                RetainedFileTimeLimit: TimeSpan.FromDays(7)),

            ["trayagent"] = new(
                DefaultFloor: LogLevel.Information,
                FileSizeLimitBytes: 5 * 1024 * 1024,
                RetainedFileCountLimit: 5,
                RetainedFileTimeLimit: FourteenDays),

            ["controlapp"] = new(
                DefaultFloor: LogLevel.Information,
                FileSizeLimitBytes: 5 * 1024 * 1024,
                RetainedFileCountLimit: 5,
                RetainedFileTimeLimit: FourteenDays),

            ["supervisor"] = new(
                DefaultFloor: LogLevel.Information,
                FileSizeLimitBytes: 5 * 1024 * 1024,
                RetainedFileCountLimit: 5,
                RetainedFileTimeLimit: FourteenDays),

            ["clientlogs"] = new(
                DefaultFloor: LogLevel.Warning,
                FileSizeLimitBytes: 10 * 1024 * 1024,
                RetainedFileCountLimit: 3,
                RetainedFileTimeLimit: TimeSpan.FromDays(7)),

            ["setupwizard"] = new(
                DefaultFloor: LogLevel.Information,
                FileSizeLimitBytes: 2 * 1024 * 1024,
                RetainedFileCountLimit: 5,
                RetainedFileTimeLimit: FourteenDays,
                PerRun: true),

            ["uninstaller"] = new(
                DefaultFloor: LogLevel.Information,
                FileSizeLimitBytes: 2 * 1024 * 1024,
                RetainedFileCountLimit: 5,
                RetainedFileTimeLimit: FourteenDays,
                PerRun: true),

            ["walkthrough"] = new(
                DefaultFloor: LogLevel.Information,
                FileSizeLimitBytes: 2 * 1024 * 1024,
                RetainedFileCountLimit: 5,
                RetainedFileTimeLimit: FourteenDays,
                PerRun: true),
        };

    /// <summary>
    /// A component name's retention profile: the table above, by case-insensitive name.
    /// A name that doesn't map to a known utility gets a conservative default.
    /// </summary>
    public static LogRetentionProfile For(string serviceName)
    {
        // A null name throws ArgumentNullException, and an empty or whitespace-only name throws
        // ArgumentException, so neither reaches Default; only a real but unlisted name does.
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);

        // Example: "Executor" finds the executor entry (10 MiB, 5 files). "reporter" misses and
        // gets Default, whose caps equal trayagent's.
        return Table.TryGetValue(serviceName, out var profile) ? profile : Default;
    }

    /// <summary>The conservative bound for an unlisted name: see <see cref="For"/>.</summary>
    public static LogRetentionProfile Default { get; } = new(
        DefaultFloor: LogLevel.Information,
        FileSizeLimitBytes: 5 * 1024 * 1024,
        RetainedFileCountLimit: 5,
        RetainedFileTimeLimit: FourteenDays);
}
