/*
 * Drives IntegrationInstaller end to end inside an IntegrationSandbox. An install writes the API
 * key to the SecretStore and writes policy.yaml and config.json under
 * data/integrations/{catalog}/{instance}. It also adds an McpUpstreams entry and an MCP server
 * entry in openclaw.json, or in config.yaml when a HermesMcpConfigWriter is passed; that server
 * entry launches the proxy with the instance id. Uninstall removes each of these again. The
 * rollback tests show that a rejected key leaves nothing behind and that a missing binary stops
 * the install before any folder is made.
 */
using System.Text.Json.Nodes;
using NorvaNo.Bootstrap.Core.ActionItems;
using NorvaNo.Bootstrap.Core.Integrations;
using NorvaNo.Bootstrap.Core.Policy;
using YamlDotNet.RepresentationModel;

namespace NorvaNo.Tests.BootstrapCore.Integrations;

/// <summary>
/// Installs through IntegrationInstaller as the gateway does: the real SecretStore program, the
/// AgentMail bridge from artifacts/install, the AgentMail stand-in for the key check, npx for the
/// stdio integration.
/// </summary>
public sealed class IntegrationInstallerTests : IDisposable
{
    /// <summary>
    /// The api_key is the key that StartAgentMailAsync hands to AgentMailStub, so the installer's
    /// key check succeeds.
    /// </summary>
    private static readonly Dictionary<string, string> s_agentMailConfig = new() { ["api_key"] = IntegrationSandbox.ApiKey };
    private readonly IntegrationSandbox _sandbox = new();

    public void Dispose() => _sandbox.Dispose();

    /// <summary>
    /// The SecretStore id under which an instance's API key is kept; tests read it there and expect
    /// it absent from config.json.
    /// </summary>
    private static string SecretId(string instanceId) => $"integrations/agentmail/{instanceId}/api_key";

    [Fact]
    public async Task AgentMail_installs_for_OpenClaw_behind_the_proxy_and_uninstalls_without_a_trace()
    {
        await _sandbox.StartAgentMailAsync();
        await SelectedIntegrationsWriter.WriteAsync([new SelectedIntegration { CatalogId = "agentmail", DisplayName = "AgentMail" }]);
        Assert.Equal("install_integration", Assert.Single(ActionItemStore.ReadAllOpen()).Kind);

        // With an empty second argument the openclaw.json server key becomes the catalog id
        // "agentmail". The Hermes test passes "mail" and gets "mail" as the key instead.
        var result = await IntegrationInstaller.InstallAsync("agentmail", "", s_agentMailConfig, "standard");

        var success = Assert.IsType<InstallResult.Success>(result);
        var instanceDir = Path.Combine(_sandbox.DataDir, "integrations", "agentmail", success.InstanceId);
        Assert.Equal(IntegrationSandbox.ApiKey, IntegrationSandbox.SecretStoreGet(SecretId(success.InstanceId)));
        Assert.DoesNotContain(IntegrationSandbox.ApiKey, File.ReadAllText(Path.Combine(instanceDir, "config.json")));
        // policy.yaml comes from the template's policy_file, next to the embedded manifest.
        var policyFile = Path.Combine(instanceDir, "policy.yaml");
        var policy = IntegrationPolicyLoader.Load(policyFile);
        Assert.Equal(ToolPolicyMode.RequireApproval, policy.Default);
        Assert.Equal(ToolPolicyMode.Allow, policy.Tools["agentmail_read_message"]);
        var upstream = McpUpstreams.Get(success.InstanceId)!;
        // The bridge executable is recorded only in McpUpstreams, while the client config below
        // points at ProxyExe.
        Assert.Equal(Path.Combine(IntegrationSandbox.InstallRoot, "agentmailbridge", "NorvaNo.Integrations.AgentMailBridge"), upstream.Command);
        Assert.Equal(policyFile, upstream.PolicyFile);
        var server = JsonNode.Parse(File.ReadAllText(_sandbox.OpenClawConfig))!["mcp"]!["servers"]!["agentmail"]!;
        Assert.Equal(IntegrationSandbox.ProxyExe, (string?)server["command"]);
        Assert.Equal(["--instance-id", success.InstanceId], server["args"]!.AsArray().Select(a => (string?)a));
        // The env value is an object whose id names the SecretStore entry, so the key itself is
        // not written into openclaw.json.
        Assert.Equal(SecretId(success.InstanceId), (string?)server["env"]!["AGENTMAIL_API_KEY"]!["id"]);
        Assert.Empty(ActionItemStore.ReadAllOpen());

        var removed = await IntegrationInstaller.UninstallAsync(success.InstanceId);

        Assert.IsType<UninstallResult.Success>(removed);
        Assert.Null(JsonNode.Parse(File.ReadAllText(_sandbox.OpenClawConfig))!["mcp"]!["servers"]!["agentmail"]);
        Assert.Empty(McpUpstreams.ReadAll());
        // SecretStoreGet returns "" for an absent id, so this shows the secret was deleted.
        Assert.Equal("", IntegrationSandbox.SecretStoreGet(SecretId(success.InstanceId)));
        Assert.False(Directory.Exists(instanceDir));
    }

    [Fact]
    public async Task AgentMail_installs_into_Hermes_config_yaml_and_uninstalls()
    {
        await _sandbox.StartAgentMailAsync();
        var writer = new HermesMcpConfigWriter();

        // The "ask-first" template, installed through the Hermes writer, also yields a
        // RequireApproval default policy.
        var result = await IntegrationInstaller.InstallAsync("agentmail", "mail", s_agentMailConfig, "ask-first", writer: writer);

        var success = Assert.IsType<InstallResult.Success>(result);
        var entry = (YamlMappingNode)HermesServers()["mail"];
        Assert.Equal(IntegrationSandbox.ProxyExe, entry["command"].ToString());
        // Index 1 holds the instance id, which follows the flag at index 0 as in the openclaw.json
        // args.
        Assert.Equal(success.InstanceId, ((YamlSequenceNode)entry["args"])[1].ToString());
        Assert.Equal(IntegrationSandbox.ApiKey, IntegrationSandbox.SecretStoreGet(SecretId(success.InstanceId)));
        Assert.Equal(ToolPolicyMode.RequireApproval, IntegrationPolicyLoader.Load(McpUpstreams.Get(success.InstanceId)!.PolicyFile).Default);

        Assert.IsType<UninstallResult.Success>(await IntegrationInstaller.UninstallAsync(success.InstanceId, writer: writer));

        // This passes whether uninstall removed just the mail entry or the whole mcp_servers map.
        Assert.False(LoadHermes()["mcp_servers"] is YamlMappingNode servers && servers.Children.ContainsKey("mail"));
        Assert.Equal("", IntegrationSandbox.SecretStoreGet(SecretId(success.InstanceId)));
        // The model setting the sandbox wrote survives, so the writer changes only its own entry.
        Assert.Equal("local/test", ((YamlMappingNode)LoadHermes()["model"])["default"].ToString());
    }

    [Fact]
    public async Task A_rejected_key_rolls_the_install_back()
    {
        await _sandbox.StartAgentMailAsync();

        // AgentMailStub rejects this key, so the check fails after earlier install steps have run,
        // and those steps must be undone.
        var result = await IntegrationInstaller.InstallAsync("agentmail", "", new Dictionary<string, string> { ["api_key"] = "wrong" }, "standard");

        var error = Assert.IsType<InstallResult.InstallError>(result);
        Assert.Equal("AgentMail rejected the API key.", error.Message);
        Assert.Contains("https://console.agentmail.to", error.RecoveryHint);
        Assert.Null(JsonNode.Parse(File.ReadAllText(_sandbox.OpenClawConfig))!["mcp"]!["servers"]!["agentmail"]);
        Assert.Empty(McpUpstreams.ReadAll());
        // The agentmail folder itself may remain, but it must hold no instance folder.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(_sandbox.DataDir, "integrations", "agentmail")));
    }

    [Fact]
    public async Task A_missing_prerequisite_stops_the_install_before_anything_is_written()
    {
        // PATH is reduced to the sandbox root, which contains no npx, so the prerequisite check
        // fails. The sandbox restores PATH on dispose.
        System.Environment.SetEnvironmentVariable("PATH", _sandbox.Root);

        var result = await IntegrationInstaller.InstallAsync("memory", "", new Dictionary<string, string>(), "standard");

        var missing = Assert.Single(Assert.IsType<InstallResult.PrerequisiteUnsatisfied>(result).Missing);
        Assert.Equal("npx", missing.Binary);
        Assert.Equal("https://nodejs.org/en/download", missing.HelpUrl);
        // Not even the integrations folder was created.
        Assert.False(Directory.Exists(Path.Combine(_sandbox.DataDir, "integrations")));
    }

    [Fact]
    public async Task The_npx_integration_passes_its_integrity_pin_and_stdio_smoke_test()
    {
        var result = await IntegrationInstaller.InstallAsync("memory", "", new Dictionary<string, string>(), "read-only");

        var success = Assert.IsType<InstallResult.Success>(result);
        var upstream = McpUpstreams.Get(success.InstanceId)!;
        // The package is pinned to an exact version, and -y lets npx fetch it without prompting.
        Assert.Equal(["-y", "@modelcontextprotocol/server-memory@2026.8.31"], upstream.Args);
        var policy = IntegrationPolicyLoader.Load(upstream.PolicyFile);
        Assert.Equal(ToolPolicyMode.Deny, policy.Default);
        Assert.Equal(ToolPolicyMode.Allow, policy.Tools["read_graph"]);
        var server = JsonNode.Parse(File.ReadAllText(_sandbox.OpenClawConfig))!["mcp"]!["servers"]!["memory"]!;
        // The memory server's MEMORY_FILE_PATH ends in memory.jsonl.
        Assert.EndsWith("memory.jsonl", (string?)server["env"]!["MEMORY_FILE_PATH"]);
    }

    /// <summary>
    /// Reparses config.yaml from disk on every call, so assertions see what the writer last saved.
    /// The root node must be a mapping.
    /// </summary>
    private YamlMappingNode LoadHermes()
    {
        var stream = new YamlStream();
        using var reader = new StringReader(File.ReadAllText(_sandbox.HermesConfig));
        stream.Load(reader);
        return (YamlMappingNode)stream.Documents[0].RootNode;
    }

    /// <summary>
    /// Throws if mcp_servers is missing, so use it only while an entry should exist.
    /// </summary>
    private YamlMappingNode HermesServers() => (YamlMappingNode)LoadHermes()["mcp_servers"];
}
