/*
 * Checks three things about tool policies. Policy YAML must parse into per-tool decisions, with a
 * default for unlisted tools. Malformed YAML must be refused with a FormatException.
 * ToolPolicyWriter.SaveAndBump must rewrite the policy file and raise the policy version held in
 * the registered server's env in openclaw.json.
 */
using System.Text.Json.Nodes;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Bootstrap.Core.Integrations;
using NorvaNo.Bootstrap.Core.Policy;
using NorvaNo.Tests.BootstrapCore.Integrations;

namespace NorvaNo.Tests.BootstrapCore.Policy;

public sealed class ToolPolicyTests
{
    /// <summary>
    /// delete_entities is written padded and capitalised as " Deny ", and the theory expects Deny,
    /// so mode values are trimmed and matched without regard to case.
    /// </summary>
    private const string PolicyYaml = """
        version: 1
        integration: memory
        default: require_approval
        tools:
          read_graph: allow
          delete_entities: " Deny "
        """;

    [Theory]
    [InlineData("read_graph", typeof(IntegrationToolDecision.Allow))]
    [InlineData("create_entities", typeof(IntegrationToolDecision.RequireApproval))]
    [InlineData("delete_entities", typeof(IntegrationToolDecision.Deny))]
    public void A_policy_yaml_decides_each_tool(string tool, Type decision)
    {
        var engine = new IntegrationPolicyEngine(IntegrationPolicyLoader.Parse(PolicyYaml));

        Assert.IsType(decision, engine.Evaluate(tool));
    }

    /// <summary>
    /// Each case breaks one rule: an unsupported version, an unknown mode value, or a missing
    /// integration key; the message fragment names the rule broken.
    /// </summary>
    [Theory]
    [InlineData("version: 2\nintegration: memory\ndefault: allow\n", "Unsupported policy version")]
    [InlineData("version: 1\nintegration: memory\ndefault: confirm\n", "invalid value 'confirm'")]
    [InlineData("version: 1\ndefault: allow\n", "missing 'integration'")]
    public void A_malformed_policy_is_refused(string yaml, string message)
    {
        Assert.Contains(message, Assert.Throws<FormatException>(() => IntegrationPolicyLoader.Parse(yaml)).Message);
    }

    [Fact]
    public void Saving_a_policy_bumps_its_version_in_openclaw_json()
    {
        using var sandbox = new IntegrationSandbox();
        const string instanceId = "0123456789abcdef0123456789abcdef";
        var upstream = new UpstreamRecord
        {
            IntegrationId = "memory", ServerName = "memory", DisplayName = "Memory", Transport = "stdio",
            Command = "npx", Args = [], Env = new Dictionary<string, JsonNode>(), CreatedAt = "2026-12-13T00:00:00Z",
            PolicyFile = Path.Combine(sandbox.DataDir, "policy.yaml"), PolicyTemplateId = "standard",
        };
        var marker = new OpenClawConfigManager.OwnershipMarker(instanceId, "memory", DateTimeOffset.UtcNow, "1.0.0");
        // The proxy server is registered first with policy version 1, so the two saves that follow
        // report 2 and then 3.
        Assert.True(new OpenClawMcpConfigWriter().RegisterProxyServer("memory", instanceId, 1, IntegrationSandbox.ProxyExe, sandbox.DataDir, "", upstream, marker).Success);
        var policy = IntegrationPolicyLoader.Parse(PolicyYaml);

        var first = ToolPolicyWriter.SaveAndBump(instanceId, upstream.PolicyFile, policy, "1.0.0");
        // The second save changes the default to Deny through a record copy, and the reload of the
        // file at the end confirms that it was written.
        var second = ToolPolicyWriter.SaveAndBump(instanceId, upstream.PolicyFile, policy with { Default = ToolPolicyMode.Deny }, "1.0.1");

        Assert.Equal((ToolPolicyWriter.SaveErrorKind.None, 2), (first.Kind, first.Version));
        Assert.Equal((ToolPolicyWriter.SaveErrorKind.None, 3), (second.Kind, second.Version));
        // NORVANO_POLICY_VERSION sits under mcp.servers.memory.env and holds the version as a
        // string.
        var env = JsonNode.Parse(File.ReadAllText(sandbox.OpenClawConfig))!["mcp"]!["servers"]!["memory"]!["env"]!;
        Assert.Equal("3", (string?)env["NORVANO_POLICY_VERSION"]);
        Assert.Equal(ToolPolicyMode.Deny, IntegrationPolicyLoader.Load(upstream.PolicyFile).Default);
    }
}
