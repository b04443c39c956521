/*
 * Tests the agent config editor end to end on a started gateway, once for each agent. Each test
 * first writes the agent's config file under the host's data directory and a setup file that lists
 * both agents as installed. It then starts the host and signs in locally. Next it reads, writes,
 * snapshots, restores and validates through HTTP, rereading the file on disk after each change.
 * The OpenClaw test works with JSON user_config, schema refusals and a gzip-encoded full schema;
 * the Hermes test works with raw YAML text and validation errors that carry line numbers.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorvaNo.Tests.Gateway;

/// <summary>The agent config editor (api/openclaw/config) for both agents, through the built gateway.</summary>
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public sealed class AgentConfigEditorTests
{
    /// <summary>
    /// Base route; each call adds the agent query and, where needed, a snapshot, schema or validate
    /// suffix.
    /// </summary>
    private const string Config = "/api/openclaw/config";

    [Fact]
    public async Task OpenClaw_config_is_saved_with_a_snapshot_first_restored_and_checked_against_the_schema()
    {
        using var host = new GatewayHost();
        // Written before the host starts, so the first read sees level info.
        var file = Path.Combine(host.DataDirectory, ".openclaw", "openclaw.json");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, """{"logging":{"level":"info"}}""");
        // Starts the host only after both the config and the setup file exist.
        StartWithBothAgents(host);
        using var client = host.Client();
        await GatewayProgramTests.SignInLocallyAsync(host, client);

        var read = await GetJsonAsync(client, Config + "?agent=openclaw");
        Assert.Equal("info", read["user_config"]!["logging"]!["level"]!.GetValue<string>());
        // The count of protected paths is zero for this config.
        Assert.Equal(0, read["managed_section_summary"]!["protected_paths_count"]!.GetValue<int>());
        // A PUT of user_config sets level debug, and the file itself is reread to confirm the
        // write landed.
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync(Config + "?agent=openclaw", new { user_config = new { logging = new { level = "debug" } } })).StatusCode);
        Assert.Equal("debug", LoggingLevel(file));
        // Exactly one snapshot exists after the first write; it was taken before the write, so it
        // still holds level info.
        var snapshots = (await GetJsonAsync(client, Config + "/snapshots?agent=openclaw"))["snapshots"]!.AsArray();
        var preWrite = Assert.Single(snapshots)!["id"]!.GetValue<string>();
        Assert.Equal("info", (await GetJsonAsync(client, $"{Config}/snapshots/{preWrite}?agent=openclaw"))["user_config"]!["logging"]!["level"]!.GetValue<string>());

        // A value the schema refuses is not written.
        var refused = await client.PutAsJsonAsync(Config + "?agent=openclaw", new { user_config = new { logging = new { level = "loud" } } });
        // 422 and the file still holds debug, so a refused value leaves the file as it was.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, refused.StatusCode);
        Assert.Equal("debug", LoggingLevel(file));

        // A labelled manual snapshot, taken while the file holds debug.
        var manual = await (await client.PostAsJsonAsync(Config + "/snapshots?agent=openclaw", new { label = "mine" })).Content.ReadFromJsonAsync<JsonObject>();
        var manualId = manual!["id"]!.GetValue<string>();
        // Restoring the pre-write snapshot puts level info back in the file.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync($"{Config}/snapshots/{preWrite}/restore?agent=openclaw", null)).StatusCode);
        Assert.Equal("info", LoggingLevel(file));
        // Deleting the pre-write snapshot is refused with 400 while deleting the manual one
        // succeeds; neither call passes an agent query.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.DeleteAsync($"{Config}/snapshots/{preWrite}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"{Config}/snapshots/{manualId}")).StatusCode);

        // The form schema is keyed by dotted paths such as logging.level.
        Assert.NotNull((await GetJsonAsync(client, Config + "/schema/form?agent=openclaw"))["logging.level"]);
        using var full = await client.GetAsync(Config + "/schema/full?agent=openclaw");
        // The full schema arrives with gzip as its only content encoding, and the test unzips the
        // stream itself before parsing it.
        Assert.Equal("gzip", Assert.Single(full.Content.Headers.ContentEncoding));
        await using var gzip = new GZipStream(await full.Content.ReadAsStreamAsync(), CompressionMode.Decompress);
        Assert.Equal("object", JsonNode.Parse(gzip)!["type"]!.GetValue<string>());
    }

    [Fact]
    public async Task Hermes_config_yaml_is_saved_snapshotted_restored_and_validated()
    {
        using var host = new GatewayHost();
        var file = Path.Combine(host.DataDirectory, ".hermes", "config.yaml");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // compact: false is the value that the manual snapshot and the restore are later checked
        // against.
        File.WriteAllText(file, "display:\n  compact: false\n");
        StartWithBothAgents(host);
        using var client = host.Client();
        await GatewayProgramTests.SignInLocallyAsync(host, client);

        Assert.Contains("compact: false", (await GetJsonAsync(client, Config + "?agent=hermes"))["raw_text"]!.GetValue<string>());
        // Taken before the write, so this snapshot holds compact: false.
        var manual = await (await client.PostAsJsonAsync(Config + "/snapshots?agent=hermes", new { label = "before" })).Content.ReadFromJsonAsync<JsonObject>();
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync(Config + "?agent=hermes", new { raw_text = "display:\n  compact: true\n" })).StatusCode);
        Assert.Contains("compact: true", File.ReadAllText(file));
        var listed = (await GetJsonAsync(client, Config + "/snapshots?agent=hermes"))["snapshots"]!.AsArray();
        // The write adds a snapshot with trigger pre-write:editor, which is listed before the
        // earlier manual one.
        Assert.Equal(["pre-write:editor", "manual"], listed.Select(s => s!["trigger"]!.GetValue<string>()));
        // Snapshots are kept per agent: the openclaw list is still empty.
        Assert.Empty((await GetJsonAsync(client, Config + "/snapshots?agent=openclaw"))["snapshots"]!.AsArray());

        var id = manual!["id"]!.GetValue<string>();
        Assert.Contains("compact: false", (await GetJsonAsync(client, $"{Config}/snapshots/{id}?agent=hermes"))["raw_text"]!.GetValue<string>());
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync($"{Config}/snapshots/{id}/restore?agent=hermes", null)).StatusCode);
        Assert.Contains("compact: false", File.ReadAllText(file));
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"{Config}/snapshots/{id}")).StatusCode);
        // No full schema applies to Hermes: the reply is plain JSON with applicable false.
        Assert.False((await GetJsonAsync(client, Config + "/schema/full?agent=hermes"))["applicable"]!.GetValue<bool>());

        Assert.True((await PostJsonAsync(client, Config + "/validate?agent=hermes", new { raw_text = "model:\n  default: gpt-4o\n" }))["valid"]!.GetValue<bool>());
        var broken = await PostJsonAsync(client, Config + "/validate?agent=hermes", new { raw_text = "model: [unclosed\n  default: x\n" });
        Assert.False(broken["valid"]!.GetValue<bool>());
        Assert.Equal(2, broken["errors"]![0]!["line"]!.GetValue<int>());
    }

    /// <summary>
    /// Parses the file as JSON and returns logging.level, throwing if any node on the path is
    /// missing.
    /// </summary>
    private static string LoggingLevel(string file) => JsonNode.Parse(File.ReadAllText(file))!["logging"]!["level"]!.GetValue<string>();

    private static async Task<JsonObject> GetJsonAsync(HttpClient client, string path) =>
        JsonNode.Parse(await client.GetStringAsync(path))!.AsObject();

    private static async Task<JsonObject> PostJsonAsync(HttpClient client, string path, object body) =>
        JsonNode.Parse(await (await client.PostAsJsonAsync(path, body)).Content.ReadAsStringAsync())!.AsObject();

    /// <summary>Both agents installed, as the setup leaves `setup/active-agent.json`; the gateway reads it at start.</summary>
    private static void StartWithBothAgents(GatewayHost host)
    {
        Directory.CreateDirectory(Path.Combine(host.DataDirectory, "setup"));
        // Names openclaw as the active agent and lists both agents as installed.
        File.WriteAllText(Path.Combine(host.DataDirectory, "setup", "active-agent.json"), """{"version":1,"agent":"openclaw","installed":["openclaw","hermes"]}""");
        host.Start();
    }
}
