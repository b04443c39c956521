/*
 * Implements IOpenClawConfigOps and IOpenClawBootOps as stateless adapters that forward every call
 * to static OpenClaw helpers for config, install detection, process control, binary lookup and
 * models. The config helpers return tuples ordered (ok, path, message). The adapters deconstruct
 * those tuples and reorder them into the interface's (ok, message, filePath) shape.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Core;

internal sealed class DefaultOpenClawConfigOps : IOpenClawConfigOps
{
    public void RepairOpenClawConfig(string adminKey, string dataRoot) =>
        OpenClawMcpBridgeConfig.RepairOpenClawConfig(adminKey);

    /// <summary>
    /// The positional pattern binds the helper's path second and its message third, then returns
    /// them swapped. The null-forgiving operator only silences nullable warnings on the path; it
    /// does not check it.
    /// </summary>
    public (bool ok, string message, string filePath) VerifyConfig(string gatewayUrl) =>
        OpenClawConfigManager.VerifyConfig(gatewayUrl) is var (ok, path, message) ? (ok, message, path!) : default;

    public (bool ok, string message, string filePath) WriteConfig(
        string gatewayUrl,
        OpenClawInstallMode mode
    ) => OpenClawConfigManager.WriteConfig(gatewayUrl, mode) is var (ok, path, error) ? (ok, error!, path!) : default;

    public OpenClawInstallMode DetectInstallMode() =>
        OpenClawInstallDetector.DetectInstallMode();
}

internal sealed class DefaultOpenClawBootOps : IOpenClawBootOps
{
    public void RefreshEnvironment() => OpenClawService.RefreshEnvironment();

    public string? ResolveBinary() => OpenClawBinaryResolver.FindBinary();

    public (bool ok, string message, string filePath) VerifyConfig() =>
        OpenClawConfigManager.VerifyConfig("http://localhost:5100") is var (ok, path, message) ? (ok, message, path!) : default;

    public (bool ok, string message, string filePath) WriteConfig(
        string gatewayUrl,
        OpenClawInstallMode mode
    ) => OpenClawConfigManager.WriteConfig(gatewayUrl, mode) is var (ok, path, error) ? (ok, error!, path!) : default;

    public OpenClawInstallMode DetectInstallMode() =>
        OpenClawInstallDetector.DetectInstallMode();

    public Task<bool> IsRunningAsync(CancellationToken ct) =>
        OpenClawProcessManager.IsRunningAsync(ct);

    public bool IsLaunchedByNorvaNo() =>
        OpenClawProcessManager.IsLaunchedByNorvaNo();

    public bool GatewayLogTailHasAgentSecretWarning() =>
        OpenClawProcessManager.GatewayLogTailHasAgentSecretWarning();

    /// <summary>
    /// The log callback and token are passed through unchanged, so progress lines reach the
    /// caller's logger as the process manager emits them.
    /// </summary>
    public Task<(bool ok, string detail)> RestartAsync(
        OpenClawInstallMode mode,
        System.Action<string> log,
        CancellationToken ct
    ) => OpenClawProcessManager.RestartAsync(mode, log, ct);

    /// <summary>
    /// Always starts in Unknown install mode, whatever DetectInstallMode reports; binaryOverride may
    /// be null.
    /// </summary>
    public OpenClawProcessManager.OpenClawStartOutcome TryStartDetailed(
        string? binaryOverride,
        System.Action<string> log
    ) => OpenClawProcessManager.TryStartDetailed(
        OpenClawInstallMode.Unknown,
        binaryOverride,
        log
    );

    public OpenClawModelStatusResult GetModelStatus(OpenClawInstallMode mode) =>
        OpenClawModelService.GetModelStatus(mode);

    public Task<IReadOnlyList<KnownProviderEntry>> GetKnownProvidersAsync() =>
        OpenClawModelService.GetKnownProvidersAsync();
}
