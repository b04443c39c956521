namespace NorvaNo.Bootstrap.Core.LocalModels;

/// <summary>
/// The process operations <see cref="OllamaSupervisor"/> needs; a seam so tests can script them.
/// </summary>
public interface IOllamaProcessRunner
{
    /// <summary>
    /// Starts <paramref name="command"/> (a binary path, quoted when it holds spaces, then its
    /// arguments) detached from the caller, with stdout and stderr appended to
    /// <paramref name="logFilePath"/> and <paramref name="environment"/> added to its environment.
    /// </summary>
    Task<(bool Started, int? Pid)> StartDetachedAsync(
        string command, string logFilePath, IReadOnlyDictionary<string, string> environment, CancellationToken ct);

    /// <summary>Asks the process to exit (SIGTERM on Unix). True when the request was delivered.</summary>
    Task<bool> TryGracefulStopAsync(int pid, CancellationToken ct);

    /// <summary>Kills the process and its children. True when it was killed.</summary>
    bool TryKillProcessTree(int pid);
}
