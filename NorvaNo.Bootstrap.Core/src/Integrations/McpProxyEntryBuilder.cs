using System.Globalization;
using System.Text.Json.Nodes;

namespace NorvaNo.Bootstrap.Core.Integrations;

/// <summary>
/// Builds the openclaw.json mcp.servers entry that runs an upstream through McpProxy: the proxy
/// finds its upstream in mcp-upstreams.json by <c>--instance-id</c>, and the upstream's env
/// (literals and SecretRefs, which the agent resolves) travels in the entry's env with the policy
/// version.
/// </summary>
public static class McpProxyEntryBuilder
{
    public static JsonObject Build(string proxyExe, string instanceId, UpstreamRecord upstream, int policyVersion)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(proxyExe);
        ArgumentException.ThrowIfNullOrWhiteSpace(instanceId);
        ArgumentNullException.ThrowIfNull(upstream);

        var env = new JsonObject();
        foreach (var (name, value) in upstream.Env)
        {
            env[name] = value.DeepClone();
        }
        env["NORVANO_POLICY_VERSION"] = policyVersion.ToString(CultureInfo.InvariantCulture);

        return new JsonObject
        {
            ["command"] = proxyExe,
            ["args"] = new JsonArray("--instance-id", instanceId),
            ["env"] = env,
        };
    }
}
