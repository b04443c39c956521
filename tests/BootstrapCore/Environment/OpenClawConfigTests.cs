/*
 * Checks the OpenClaw config writer against an openclaw.json in the sandbox HOME. The constructor
 * creates that file, points the config manager at it and makes CLI lookup find nothing; Dispose
 * clears both overrides before the sandbox goes. One test reads back what a write puts in the
 * file; the other weakens a hardened value, expects verification to report drift, and expects the
 * next write to restore it after snapshotting the drifted config.
 */
using System.Text.Json.Nodes;
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Tests.BootstrapCore.Environment;

[Collection(EnvironmentCollection.Name)]
public sealed class OpenClawConfigTests : IDisposable
{
    private const string GatewayUrl = "http://localhost:5100";
    private readonly BootstrapCoreSandbox _sandbox = new();
    private readonly string _configPath;

    public OpenClawConfigTests()
    {
        _configPath = Path.Combine(_sandbox.Home, ".openclaw", "openclaw.json");
        // The override only counts for a file that exists: start from an empty config.
        Directory.CreateDirectory(Path.GetDirectoryName(_configPath)!);
        File.WriteAllText(_configPath, "{}");
        OpenClawConfigManager.ConfigPathOverride = _configPath;
        // No OpenClaw CLI here: the version probe answers "not installed".
        OpenClawCli.ResolveExeOverride = _ => null;
    }

    public void Dispose()
    {
        OpenClawConfigManager.ConfigPathOverride = null;
        OpenClawCli.ResolveExeOverride = null;
        _sandbox.Dispose();
    }

    private JsonObject ReadConfig() => (JsonObject)JsonNode.Parse(File.ReadAllText(_configPath))!;

    [Fact]
    public void WriteConfig_writes_the_owned_bridge_entry_secret_provider_and_hardening()
    {
        // The returned path must be the override file.
        var (ok, path, error) = OpenClawConfigManager.WriteConfig(GatewayUrl, OpenClawInstallMode.NpmGlobal);

        Assert.True(ok, error);
        Assert.Equal(_configPath, path);
        var root = ReadConfig();

        var bridge = root["mcp"]!["servers"]!["norvano"]!;
        Assert.Equal(_sandbox.BridgePath, bridge["command"]!.GetValue<string>());
        // The bridge secret appears only as an environment placeholder, never as its value.
        Assert.Equal("${NORVANO_AGENT_SECRET}", bridge["env"]!["NORVANO_AGENT_SECRET"]!.GetValue<string>());
        // The ownership marker tags the bridge entry as one the manager wrote.
        Assert.NotNull(bridge[OpenClawConfigManager.OwnershipMarkerKey]);

        var provider = root["secrets"]!["providers"]!["norvano"]!;
        Assert.Equal("exec", provider["source"]!.GetValue<string>());
        Assert.Equal(_sandbox.SecretStorePath, provider["command"]!.GetValue<string>());

        // The gateway token is a reference to the norvano provider plus an id; that id, like the
        // bridge secret, must name a non-empty value in the sandbox vault.
        var token = root["gateway"]!["auth"]!["token"]!;
        Assert.Equal("norvano", token["provider"]!.GetValue<string>());
        Assert.False(string.IsNullOrWhiteSpace(_sandbox.Vault(token["id"]!.GetValue<string>())));
        Assert.False(string.IsNullOrWhiteSpace(_sandbox.Vault(OpenClawMcpBridgeConfig.McpBridgeSecretId)));

        // Hardening turns off elevated tools and scopes direct-message sessions per channel and
        // peer.
        Assert.False(root["tools"]!["elevated"]!["enabled"]!.GetValue<bool>());
        Assert.Equal("per-channel-peer", root["session"]!["dmScope"]!.GetValue<string>());
        Assert.True(OpenClawConfigManager.VerifyConfig(GatewayUrl, OpenClawInstallMode.NpmGlobal).Passed);
    }

    [Fact]
    public void A_weakened_hardened_value_is_drift_and_the_next_write_restores_it_after_a_snapshot()
    {
        Assert.True(OpenClawConfigManager.WriteConfig(GatewayUrl, OpenClawInstallMode.NpmGlobal).Success);
        // Counted after the first write, so the check below measures only the snapshot taken by
        // the second write.
        var snapshots = OpenClawConfigSnapshotStore.List().Count;

        var root = ReadConfig();
        root["tools"]!["elevated"]!["enabled"] = true;
        File.WriteAllText(_configPath, root.ToJsonString());

        // With an empty set as its second argument, Verify reports the changed flag under the
        // tools-elevated rule.
        var drift = OpenClawHardeningRules.Verify(ReadConfig(), new HashSet<string>());
        Assert.Contains(drift, d => d.RuleId == OpenClawHardeningRules.ToolsElevatedOffId);
        var (passed, _, message) = OpenClawConfigManager.VerifyConfig(GatewayUrl, OpenClawInstallMode.NpmGlobal);
        Assert.False(passed);
        // The message names the drifted config path.
        Assert.Contains("tools.elevated.enabled", message);

        Assert.True(OpenClawConfigManager.WriteConfig(GatewayUrl, OpenClawInstallMode.NpmGlobal).Success);

        Assert.False(ReadConfig()["tools"]!["elevated"]!["enabled"]!.GetValue<bool>());
        var latest = OpenClawConfigSnapshotStore.List();
        // Exactly one new snapshot, taken by the second write.
        Assert.Equal(snapshots + 1, latest.Count);
        // latest[0] is the newest snapshot, and its user config still has elevated enabled, so it
        // was taken before the restore.
        Assert.True(OpenClawConfigSnapshotStore.Get(latest[0].Id)!.UserConfig!["tools"]!["elevated"]!["enabled"]!.GetValue<bool>());
    }
}
