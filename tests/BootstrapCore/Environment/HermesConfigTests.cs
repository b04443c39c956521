/*
 * Checks the Hermes config.yaml editors against a hand-written file in the sandbox HOME with
 * comments, an inline comment and a custom provider. The constructor points the config writer at
 * that file and the bridge resolver at the sandbox bridge; Dispose puts both process-wide statics
 * back before removing the sandbox. One test covers a patch with a protected path, kept comments,
 * re-applied managed entries and a snapshot; the others cover the aux-model tuner writing a cheap
 * route and refusing unaudited versions.
 */
using System.Text.Json.Nodes;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Bootstrap.Core.Integrations;
using NorvaNo.Bootstrap.Core.Tuning;

namespace NorvaNo.Tests.BootstrapCore.Environment;

[Collection(EnvironmentCollection.Name)]
public sealed class HermesConfigTests : IDisposable
{
    private const string GatewayUrl = "http://localhost:5100";

    /// <summary>
    /// Assertions look for these lines verbatim after edits, so an editor that reformats the YAML
    /// or drops comments fails.
    /// </summary>
    private const string ConfigYaml = """
        # Hermes settings, kept by hand
        model:
          default: anthropic/claude-sonnet-4-5
          provider: anthropic   # main provider
        agent:
          max_turns: 60
        providers:
          cheapco:
            base_url: https://llm.cheap.test/v1
        """;

    private readonly BootstrapCoreSandbox _sandbox = new();
    private readonly string _configPath;

    public HermesConfigTests()
    {
        _configPath = Path.Combine(_sandbox.Home, ".hermes", "config.yaml");
        Directory.CreateDirectory(Path.GetDirectoryName(_configPath)!);
        // Line endings are normalised to \n so the raw-text assertions hold on any checkout.
        File.WriteAllText(_configPath, ConfigYaml.Replace("\r\n", "\n") + "\n");
        HermesMcpConfigWriter.ConfigPathOverride = _configPath;
        HermesConfigManager.BridgeExeResolver = () => _sandbox.BridgePath;
    }

    public void Dispose()
    {
        HermesMcpConfigWriter.ConfigPathOverride = null;
        HermesConfigManager.BridgeExeResolver = OpenClawMcpBridgeConfig.ResolveMcpBridgeExePath!;
        _sandbox.Dispose();
    }

    /// <summary>
    /// Answers every version query with a fixed value, letting a test choose the running Hermes
    /// version, including null for none detected.
    /// </summary>
    private sealed class FixedVersion(string? version) : IAgentVersionProvider
    {
        public Task<string?> GetRunningVersionAsync(TuningAgent agent, CancellationToken ct = default) =>
            Task.FromResult(version);
    }

    /// <summary>
    /// Turns on aux routing for one task, sending title generation to the cheapco provider declared
    /// in ConfigYaml with model tiny-1.
    /// </summary>
    private static HermesAuxModelPlan CheapTitlePlan() => new()
    {
        Enabled = true,
        Tasks = new Dictionary<string, AuxTaskRoute>
        {
            ["title_generation"] = new() { Kind = AuxRouteKind.CheapCloud, Provider = "cheapco", Model = "tiny-1" },
        },
    };

    [Fact]
    public void A_patch_keeps_comments_skips_protected_paths_and_reapplies_the_managed_entries()
    {
        // agent.max_turns is an ordinary setting while model.api_key is protected: the result is
        // still Saved, but the key never reaches the file.
        var result = HermesConfigManager.SavePatch(
            [new HermesConfigPatch("agent.max_turns", JsonValue.Create(42)), new HermesConfigPatch("model.api_key", JsonValue.Create("sk-x"))],
            GatewayUrl);

        Assert.True(result.Saved, result.Error);
        var text = File.ReadAllText(_configPath);
        Assert.Contains("# Hermes settings, kept by hand", text);
        Assert.Contains("provider: anthropic   # main provider", text);
        Assert.Contains("max_turns: 42", text);
        Assert.DoesNotContain("sk-x", text);
        // The norvano entry and bridge path appear though the patch never named them, so saving
        // re-applies the managed entries.
        Assert.Contains("norvano:", text);
        Assert.Contains(_sandbox.BridgePath, text);
        Assert.NotNull(result.SnapshotId);
        // The snapshot taken for this save holds the file's earlier raw text, including its first
        // comment line.
        Assert.Contains(ConfigYaml.Split('\n')[0], OpenClawConfigSnapshotStore.Get(result.SnapshotId!)!.RawText);
    }

    [Fact]
    public async Task The_aux_tuner_writes_a_cheap_route_and_keeps_comments()
    {
        // Reporting exactly the audited version as running lets the tuner apply.
        var tuner = new HermesAuxModelTuner(new FixedVersion(TuningCatalog.AuditedVersion(TuningAgent.Hermes)));

        var result = await tuner.ApplyAsync(CheapTitlePlan(), HermesAuxLocalAvailability.Unavailable, [], GatewayUrl);

        Assert.Equal(HermesAuxModelOutcome.Applied, result.Outcome);
        Assert.True(result.Succeeded);
        var text = File.ReadAllText(_configPath);
        Assert.Contains("# Hermes settings, kept by hand", text);
        Assert.Contains("title_generation:", text);
        Assert.Contains("tiny-1", text);
        // OwnedKeys lists the paths the tuner wrote, such as the title route's provider.
        Assert.Contains(result.OwnedKeys, k => k.Path == "auxiliary.title_generation.provider");
    }

    /// <summary>
    /// 0.17.4 is a version other than the audited one and null means none was detected; each gives
    /// its own outcome.
    /// </summary>
    [Theory]
    [InlineData("0.17.4", HermesAuxModelOutcome.VersionUnsupported)]
    [InlineData(null, HermesAuxModelOutcome.VersionUndetected)]
    public async Task The_aux_tuner_refuses_a_Hermes_it_was_not_audited_against(string? running, HermesAuxModelOutcome expected)
    {
        var before = File.ReadAllText(_configPath);

        var result = await new HermesAuxModelTuner(new FixedVersion(running))
            .ApplyAsync(CheapTitlePlan(), HermesAuxLocalAvailability.Unavailable, [], GatewayUrl);

        Assert.Equal(expected, result.Outcome);
        // A refused apply leaves the file exactly as it was.
        Assert.Equal(before, File.ReadAllText(_configPath));
    }
}
