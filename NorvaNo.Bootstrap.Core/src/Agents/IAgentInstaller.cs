using NorvaNo.Bootstrap.Core.Agents.Releases;

namespace NorvaNo.Bootstrap.Core.Agents;

/// <summary>
/// One agent's install, configure and verify steps, as the Setup Wizard drives them
/// (OpenClawAgentInstaller, HermesAgentInstaller).
/// </summary>
public interface IAgentInstaller
{
    string AgentId { get; }

    string MinimumRuntimeVersion { get; }

    /// <summary>Release selected by the most recent install attempt; null when none was resolved.</summary>
    AgentReleaseSelection? LastReleaseSelection { get; }

    string GetDefaultGatewayUrl();

    AgentInstallMode Detect();

    Task<(bool healthy, string? error)> ProbeRuntimeAsync(CancellationToken ct);

    Task<(bool success, string? error)> InstallAsync(Action<string>? onOutput, CancellationToken ct);

    Task<(bool success, string? error)> ConfigureAsync(string gatewayUrl, CancellationToken ct);

    Task<(bool success, string? error)> UpdateAsync(Action<string>? onOutput, CancellationToken ct);

    Task<(bool healthy, string? error)> VerifyAsync(CancellationToken ct);
}
