namespace NorvaNo.Bootstrap.Core.Agents;

/// <summary>Starts, stops and kills the Hermes gateway process (DefaultHermesRuntimeRunner).</summary>
internal interface IHermesRuntimeRunner
{
    Task<(bool Started, int? Pid)> StartDetachedAsync(string command, string logFilePath, IReadOnlyDictionary<string, string> environment, CancellationToken ct);

    Task<(int ExitCode, string Output)> RunStopAsync(string hermesLauncher, CancellationToken ct);

    bool TryKillProcessTree(int pid);
}
