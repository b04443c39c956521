using System.Text.Json.Nodes;
using ModelContextProtocol.Client;
using NorvaNo.Bootstrap.Core.Integrations;
using NorvaNo.Bootstrap.Core.Policy;
using NorvaNo.Tests.AgentMailBridge;
using NorvaNo.Tests.Gateway;

namespace NorvaNo.Tests.McpProxy;

/// <summary>
/// The built gateway (started as the supervisor starts it), the AgentMail stand-in, and two proxy
/// instances written as IntegrationInstaller writes them (McpUpstreams record, policy.yaml in the
/// instance folder): "mail" runs the built AgentMail bridge as its upstream; "tee" runs the same
/// bridge behind `tee`, so a test can read every line the upstream was sent. The agent's side is an
/// MCP client that starts artifacts/install/mcp-proxy/NorvaNo.McpProxy as the proxy entry says.
/// </summary>
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public sealed class McpProxyFixture : IAsyncLifetime
{
    public static string ProxyExe { get; } = Path.Combine(TestPaths.RepositoryRoot(), "artifacts/install/mcp-proxy/NorvaNo.McpProxy");

    public AgentMailFixture AgentMail { get; } = new();
    public GatewayHost Gateway { get; } = new();
    public McpClient Mail { get; private set; } = null!;
    public string TeeLog => Path.Combine(Gateway.DataDirectory, "integrations", "tee", "upstream-stdin.log");

    public async Task InitializeAsync()
    {
        await AgentMail.InitializeAsync();
        Gateway.Start();
        System.Environment.SetEnvironmentVariable("NORVANO_DATA_DIR", Gateway.DataDirectory);
        Register("mail", AgentMailFixture.BridgeExe, [], new Dictionary<string, ToolPolicyMode>
        {
            ["agentmail_list_messages"] = ToolPolicyMode.Allow,
            ["agentmail_read_message"] = ToolPolicyMode.RequireApproval,
            ["agentmail_send_message"] = ToolPolicyMode.Deny,
        });
        Register("tee", "/bin/sh", ["-c", $"tee -a '{TeeLog}' | exec '{AgentMailFixture.BridgeExe}'"], new Dictionary<string, ToolPolicyMode>
        {
            ["agentmail_list_messages"] = ToolPolicyMode.Deny,
        });
        Mail = await StartAsync("mail");
    }

    /// <summary>An agent's connection: the proxy for this instance, with the env the agent gives it.</summary>
    public Task<McpClient> StartAsync(string instanceId) =>
        McpClient.CreateAsync(new StdioClientTransport(new StdioClientTransportOptions
        {
            Name = instanceId,
            Command = ProxyExe,
            Arguments = ["--instance-id", instanceId],
            EnvironmentVariables = ProxyEnvironment(),
        }));

    public Dictionary<string, string?> ProxyEnvironment() => new()
    {
        ["NORVANO_DATA_DIR"] = Gateway.DataDirectory,
        ["NORVANO_GATEWAY_URL"] = Gateway.BaseAddress.ToString(),
        ["NORVANO_ADMIN_KEY"] = Gateway.AdminKey,
        ["NORVANO_POLICY_VERSION"] = "1",
        // The entry's SecretRef, as the agent resolves it into the proxy's environment.
        ["AGENTMAIL_API_KEY"] = AgentMailFixture.ApiKey,
        ["AGENTMAIL_API_BASE"] = AgentMail.ApiBase,
    };

    private void Register(string instanceId, string command, string[] args, Dictionary<string, ToolPolicyMode> tools)
    {
        var policyFile = Path.Combine(Gateway.DataDirectory, "integrations", instanceId, "policy.yaml");
        IntegrationPolicyLoader.Save(new IntegrationPolicy
        {
            Version = IntegrationPolicyLoader.CurrentVersion,
            IntegrationId = "agentmail",
            Default = ToolPolicyMode.RequireApproval,
            Tools = tools,
        }, policyFile);
        McpUpstreams.TryAdd(instanceId, new UpstreamRecord
        {
            IntegrationId = "agentmail",
            ServerName = "agentmail-" + instanceId,
            DisplayName = "AgentMail",
            Transport = "stdio",
            Command = command,
            Args = args,
            Env = new Dictionary<string, JsonNode>
            {
                ["AGENTMAIL_API_KEY"] = new JsonObject { ["source"] = "exec", ["provider"] = "norvano", ["id"] = $"integrations/agentmail/{instanceId}/api_key" },
            },
            CreatedAt = DateTimeOffset.UtcNow.ToString("O"),
            PolicyFile = policyFile,
            PolicyTemplateId = "standard",
        });
    }

    public async Task DisposeAsync()
    {
        if (Mail is not null) await Mail.DisposeAsync();
        System.Environment.SetEnvironmentVariable("NORVANO_DATA_DIR", null);
        Gateway.Dispose();
        await AgentMail.DisposeAsync();
    }
}
