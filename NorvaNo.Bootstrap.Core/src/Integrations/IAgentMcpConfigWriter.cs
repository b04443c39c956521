using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Bootstrap.Core.Integrations;

/// <summary>
/// Writes NorvaNo-owned MCP proxy entries into one agent's config (OpenClaw's openclaw.json,
/// Hermes' config.yaml).
/// </summary>
public interface IAgentMcpConfigWriter
{
    (bool Success, string? Error) RegisterProxyServer(
        string serverName,
        string instanceId,
        int policyVersion,
        string proxyExePath,
        string dataDir,
        string gatewayUrl,
        UpstreamRecord upstream,
        OpenClawConfigManager.OwnershipMarker ownership);

    OpenClawConfigManager.RemoveOwnedResult RemoveProxyServer(string serverName, string expectedInstanceId);

    string? FindServerNameByInstanceId(string instanceId);

    bool WouldCollide(string serverName);

    OpenClawConfigManager.ForeignServerInfo? GetForeignServerInfo(string serverName);
}
