/*
 * These are the steps the supervised startup uses to boot OpenClaw. It refreshes the environment,
 * finds the binary, and verifies or writes the config for a gateway URL and install mode. It also
 * probes, restarts or starts the process, and reads model status and known providers, each step
 * going through one replaceable interface.
 */
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Core;

/// <summary>OpenClaw boot steps of the supervised startup.</summary>
internal interface IOpenClawBootOps
{
    void RefreshEnvironment();

    string? ResolveBinary();

    (bool ok, string message, string filePath) VerifyConfig();

    (bool ok, string message, string filePath) WriteConfig(string gatewayUrl, OpenClawInstallMode mode);

    OpenClawInstallMode DetectInstallMode();

    Task<bool> IsRunningAsync(CancellationToken ct);

    bool IsLaunchedByNorvaNo();

    bool GatewayLogTailHasAgentSecretWarning();

    Task<(bool ok, string detail)> RestartAsync(OpenClawInstallMode mode, Action<string> log, CancellationToken ct);

    OpenClawProcessManager.OpenClawStartOutcome TryStartDetailed(string? binaryOverride, Action<string> log);

    OpenClawModelStatusResult GetModelStatus(OpenClawInstallMode mode);

    Task<IReadOnlyList<KnownProviderEntry>> GetKnownProvidersAsync();
}
