/*
 * Checks openclaw.json candidates against the schema that OpenClawSchemaCache hands out. With no
 * gateway schema stored, the bundled schema is used, and each invalid candidate yields exactly one
 * error at the offending path. After StoreGatewaySchema runs, its schema takes the place of the
 * bundled one. The slim form still lists CuratedPaths in the same order.
 */
using System.Text.Json.Nodes;
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Tests.BootstrapCore.Environment;

/// <summary>The editor's pre-write check: openclaw.json candidates against the bundled OpenClaw schema.</summary>
[Collection(EnvironmentCollection.Name)]
public sealed class OpenClawSchemaTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for every test, so each test gets its own sandbox, which
    /// Dispose removes.
    /// </summary>
    private readonly BootstrapCoreSandbox _sandbox = new();

    /// <summary>
    /// Each invalid row breaks one rule: an unknown level "loud", a port of 70000, a port given as
    /// a string, and a model given as a number.
    /// </summary>
    [Theory]
    [InlineData("""{"logging":{"level":"loud"}}""", "logging.level")]
    [InlineData("""{"gateway":{"port":70000}}""", "gateway.port")]
    [InlineData("""{"gateway":{"port":"18789"}}""", "gateway.port")]
    [InlineData("""{"agents":{"defaults":{"model":5}}}""", "agents.defaults.model")]
    [InlineData("""{"agents":{"defaults":{"model":{"primary":"a/b","fallbacks":["c/d"]},"maxConcurrent":2}},"custom":{"x":1}}""", null)]
    public void Candidate_is_refused_at_the_offending_path_or_accepted(string config, string? errorPath)
    {
        var schema = OpenClawSchemaCache.GetFullSchema(OpenClawInstallMode.Unknown);

        var errors = OpenClawSchemaValidator.Validate(schema.Schema, schema.Source + "|?", JsonNode.Parse(config)!.AsObject());

        Assert.Equal("bundled", schema.Source);
        // The single valid row also carries an unknown top-level key "custom" and still passes, so
        // the bundled schema accepts extra properties at the root.
        if (errorPath is null)
            Assert.Empty(errors);
        else
            Assert.Equal(errorPath, Assert.Single(errors).Path);
    }

    [Fact]
    public void The_gateway_schema_replaces_the_bundled_one_and_the_form_lists_the_curated_paths()
    {
        OpenClawSchemaCache.StoreGatewaySchema(
            JsonNode.Parse("""{"type":"object","properties":{"logging":{"type":"object","properties":{"level":{"type":"number"}}}}}""")!.AsObject(), "9.9.9");

        var schema = OpenClawSchemaCache.GetFullSchema(OpenClawInstallMode.Unknown);

        Assert.Equal(("gateway", "9.9.9"), (schema.Source, schema.Version));
        // The stored gateway schema types level as a number, so the string "info" now yields
        // exactly one error.
        Assert.Single(OpenClawSchemaValidator.Validate(schema.Schema, "gateway|9.9.9", JsonNode.Parse("""{"logging":{"level":"info"}}""")!.AsObject()));
        Assert.Equal(OpenClawSlimSchemaGenerator.CuratedPaths, OpenClawSchemaCache.GetSlimFormSchema().Select(p => p.Key));
    }

    public void Dispose() => _sandbox.Dispose();
}
