namespace NorvaNo.Bootstrap.Core.Agents.Releases;

/// <summary>Finds an agent's latest release and pins it to a full commit.</summary>
public interface IAgentReleaseResolver
{
    Task<AgentReleaseSelection> ResolveLatestAsync(
        AgentReleaseDescriptor descriptor,
        AgentInstallerPlatform platform,
        IProgress<AgentReleaseProgress>? onStatus,
        CancellationToken ct);
}
