/*
 * Separates the two outside steps of a Hermes install, fetching a file to a path and running a
 * program with arguments, optional extra environment and an optional timeout, so an implementation
 * can be swapped in.
 */
namespace NorvaNo.Bootstrap.Core.Agents;

/// <summary>Downloads and runs the official Hermes installer (DefaultHermesInstallerRunner).</summary>
internal interface IHermesInstallerRunner
{
    Task<string> DownloadAsync(string url, string destinationPath, Action<string>? onOutput, CancellationToken ct);

    Task<(int ExitCode, string Output)> RunAsync(
        string fileName,
        IReadOnlyList<string> arguments,
        Action<string>? onOutput,
        CancellationToken ct,
        IReadOnlyDictionary<string, string>? environment = null,
        TimeSpan? timeout = null);
}
