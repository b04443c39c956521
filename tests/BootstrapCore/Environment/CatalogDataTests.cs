/*
 * Checks the catalogs shipped embedded in the library and how files in a data folder replace or
 * overlay them. The model catalog is cached, so Invalidate runs before and after loads to pick up
 * the sandbox folder without leaking the override into other tests. Pricing rows from
 * model-pricing.json are laid over the embedded rows, and the tuning write gate judges OpenClaw
 * config writes against the embedded tuning catalog.
 */
using System.Text.Json;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Bootstrap.Core.Tuning;

namespace NorvaNo.Tests.BootstrapCore.Environment;

[Collection(EnvironmentCollection.Name)]
public sealed class CatalogDataTests
{
    [Fact]
    public void Model_catalog_loads_embedded_then_a_data_folder_override()
    {
        using var sandbox = new BootstrapCoreSandbox();
        ModelCatalog.Invalidate();
        try
        {
            var anthropic = ModelCatalog.GetProvider("anthropic");
            Assert.NotNull(anthropic);
            Assert.Contains(anthropic!.Models, m => m.ProviderModelId == "claude-sonnet-4-5");

            // Once a model-catalog.json sits in the data folder it replaces the embedded catalog
            // outright: only acme is listed afterwards.
            File.WriteAllText(Path.Combine(sandbox.DataDir, "model-catalog.json"), """
                { "version": 3, "providers": [ { "id": "acme", "displayName": "Acme", "models": [ { "id": "acme/chat-1" } ] } ] }
                """);
            ModelCatalog.Invalidate();

            Assert.Equal(["acme"], ModelCatalog.GetProviders().Select(p => p.Provider));
            // The catalog id acme/chat-1 yields provider model id chat-1, the part after the
            // provider prefix.
            Assert.Equal("chat-1", ModelCatalog.GetProvider("acme")!.Models.Single().ProviderModelId);
        }
        finally
        {
            ModelCatalog.Invalidate();
        }
    }

    [Fact]
    public void Pricing_loads_embedded_rows_and_a_data_folder_overlay_wins()
    {
        var dir = Directory.CreateTempSubdirectory("norvano-pricing-").FullName;
        try
        {
            File.WriteAllText(Path.Combine(dir, "model-pricing.json"), """
                { "version": 1, "rows": [
                  { "provider": "anthropic", "modelId": "claude-haiku-4-5", "inputPerMTok": 0.5, "outputPerMTok": 2 },
                  { "provider": "acme", "modelId": "chat-1", "inputPerMTok": 0.1, "outputPerMTok": 0.2 } ] }
                """);

            // Loads from an explicit folder, so no sandbox or environment variable is needed here.
            var table = PricingTable.LoadFromDirectoryForTests(dir);

            // Sonnet has no overlay row, so its output price of 15 comes from the embedded rows.
            Assert.Equal(15m, table.Resolve("anthropic/claude-sonnet-4-5")!.OutputPerMTok);
            // The overlay's haiku row wins over the embedded one, giving an input price of 0.5.
            Assert.Equal(0.5m, table.Resolve("anthropic/claude-haiku-4-5")!.InputPerMTok);
            // A bare model id without a provider prefix still resolves.
            Assert.Equal(0.2m, table.Resolve("chat-1")!.OutputPerMTok);
            // An unknown model under a known provider gives null rather than some other row of
            // that provider.
            Assert.Null(table.Resolve("acme/unknown"));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    /// <summary>
    /// Covers each verdict: an in-range value allowed with a flag, 500 blocked as out of range, an
    /// open dmScope blocked, per-peer needing confirmation, a small debounce blocked, an unknown
    /// key blocked, and agent.maxConcurrent allowed with a flag.
    /// </summary>
    [Theory]
    [InlineData("agents.defaults.maxConcurrent", "8", GateVerdict.AllowWithFlag)]
    [InlineData("agents.defaults.maxConcurrent", "500", GateVerdict.Block)]
    [InlineData("session.dmScope", "\"open\"", GateVerdict.Block)]
    [InlineData("session.dmScope", "\"per-peer\"", GateVerdict.Confirm)]
    [InlineData("gateway.reload.debounceMs", "10", GateVerdict.Block)]
    [InlineData("not.a.key", "1", GateVerdict.Block)]
    [InlineData("agent.maxConcurrent", "4", GateVerdict.AllowWithFlag)]
    public void The_write_gate_reads_the_embedded_tuning_catalog(string key, string json, GateVerdict expected)
    {
        using var value = JsonDocument.Parse(json);

        var decision = CatalogWriteGate.Evaluate(TuningAgent.OpenClaw, key, value.RootElement, "2025.1.1");

        Assert.Equal(expected, decision.Verdict);
    }
}
