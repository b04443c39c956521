/*
 * Implements IAgentMcpConfigWriter by forwarding to the static OpenClawConfigManager.
 * RegisterProxyServer first builds the proxy entry with McpProxyEntryBuilder, and
 * GetForeignServerInfo narrows the manager's full foreign-server map to one name; the other
 * methods pass straight through.
 */
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Bootstrap.Core.Integrations;

/// <summary>
/// Production implementation of <see cref="IAgentMcpConfigWriter"/> that delegates
/// to the static <see cref="OpenClawConfigManager"/> methods.
/// </summary>
public sealed class OpenClawMcpConfigWriter : IAgentMcpConfigWriter
{
    public (bool Success, string? Error) RegisterProxyServer(
        string serverName,
        string instanceId,
        int policyVersion,
        string proxyExePath,
        string dataDir,
        string gatewayUrl,
        UpstreamRecord upstream,
        OpenClawConfigManager.OwnershipMarker ownership)
    {
        // Build the proxy server entry from the upstream record via McpProxyEntryBuilder.
        var serverEntry = McpProxyEntryBuilder.Build(proxyExePath, instanceId, upstream, policyVersion);

        return OpenClawConfigManager.AddOrUpdateOwnedMcpServer(serverName, serverEntry, ownership);
    }

    public OpenClawConfigManager.RemoveOwnedResult RemoveProxyServer(string serverName, string expectedInstanceId)
        => OpenClawConfigManager.RemoveOwnedMcpServer(serverName, expectedInstanceId);

    public string? FindServerNameByInstanceId(string instanceId)
        => OpenClawConfigManager.FindServerNameByInstanceId(instanceId);

    public bool WouldCollide(string serverName)
        => OpenClawConfigManager.WouldCollide(serverName);

    public OpenClawConfigManager.ForeignServerInfo? GetForeignServerInfo(string serverName)
    {
        var foreigns = OpenClawConfigManager.GetForeignMcpServers();
        // Returns null when no foreign server has this name.
        return foreigns.TryGetValue(serverName, out var info) ? info : null;
    }
}
