/*
 * Tests the local-models routes against the stub in artifacts/stubs/ollama, set up in one of two
 * ways before the gateway starts. The managed test copies the stub into the data folder and
 * records it in ollama-install.json. It then starts it, runs a pull job, lists the model and stops
 * it. The foreign test puts the stub directory on PATH for the gateway process and checks that
 * status reports it as external and that start, stop and install are refused.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace NorvaNo.Tests.Gateway;

/// <summary>
/// The local-models routes (api/localmodels) through the built gateway, against the Ollama stand-in
/// (artifacts/stubs/ollama) as a foreign install on PATH and as a NorvaNo-managed copy.
/// </summary>
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public sealed class LocalModelsTests
{
    private static readonly string StubDirectory = Path.Combine(TestPaths.RepositoryRoot(), "artifacts/stubs/ollama");

    [Fact]
    public async Task Managed_copy_starts_pulls_one_model_at_a_time_lists_it_and_stops()
    {
        using var host = new GatewayHost();
        var bin = Path.Combine(host.DataDirectory, "ollama", "bin");
        Directory.CreateDirectory(bin);
        foreach (var file in Directory.GetFiles(StubDirectory)) File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
        // Owner read, write and execute, group and others read and execute, so the copied binary
        // can run.
        File.SetUnixFileMode(Path.Combine(bin, "ollama"), (UnixFileMode)0b111_101_101);
        // This install record, with a binary_path inside the data folder, is what the status
        // assertion below expects to see reported as norvano-managed.
        File.WriteAllText(Path.Combine(host.DataDirectory, "ollama-install.json"),
            JsonSerializer.Serialize(new { method = "linux-tarball", binary_path = Path.Combine(bin, "ollama") }));
        host.Start();
        using var client = host.Client();
        await GatewayProgramTests.SignInLocallyAsync(host, client);
        try
        {
            var status = await GetJsonAsync(client, "/api/localmodels/status");
            Assert.Equal("norvano-managed", status.GetProperty("installKind").GetString());
            Assert.False(status.GetProperty("running").GetBoolean());

            var started = await client.PostAsync("/api/localmodels/start", null);
            Assert.True((await started.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("success").GetBoolean());
            Assert.True((await GetJsonAsync(client, "/api/localmodels/status")).GetProperty("running").GetBoolean());

            // The first pull is accepted as a background job; a second pull while it runs gets
            // Conflict, and the body names the job already running.
            Assert.Equal(HttpStatusCode.Accepted, (await client.PostAsJsonAsync("/api/localmodels/models/pull", new { model = "qwen3:8b" })).StatusCode);
            var second = await client.PostAsJsonAsync("/api/localmodels/models/pull", new { model = "qwen3:0.6b" });
            Assert.Equal(HttpStatusCode.Conflict, second.StatusCode);
            Assert.Equal("qwen3:8b", (await second.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("job").GetProperty("target").GetString());

            JsonElement job = default;
            // Up to 300 polls of the current job, 100 ms apart, about 30 seconds.
            for (var poll = 0; poll < 300; poll++)
            {
                job = await GetJsonAsync(client, "/api/localmodels/jobs/current");
                if (job.GetProperty("state").GetString() != "running") break;
                await Task.Delay(100);
            }

            Assert.Equal("succeeded", job.GetProperty("state").GetString());
            var models = (await GetJsonAsync(client, "/api/localmodels/models")).GetProperty("models");
            // Only the first model was pulled, so exactly one model is listed.
            Assert.Equal("qwen3:8b", Assert.Single(models.EnumerateArray()).GetProperty("name").GetString());
        }
        finally
        {
            // Stopping in finally shuts the managed server down even when an assertion above
            // fails.
            await client.PostAsync("/api/localmodels/stop", null);
        }

        Assert.False((await GetJsonAsync(client, "/api/localmodels/status")).GetProperty("running").GetBoolean());
    }

    [Fact]
    public async Task Foreign_install_on_path_is_observed_but_never_started_stopped_or_reinstalled()
    {
        using var host = new GatewayHost();
        var path = Environment.GetEnvironmentVariable("PATH");
        // PATH is changed in the test process only around Start, whose child environment is built
        // from it; it is restored right after.
        Environment.SetEnvironmentVariable("PATH", StubDirectory + ":" + path);
        try
        {
            host.Start();
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }

        using var client = host.Client();
        await GatewayProgramTests.SignInLocallyAsync(host, client);

        var status = await GetJsonAsync(client, "/api/localmodels/status");
        Assert.Equal("foreign", status.GetProperty("installKind").GetString());
        Assert.Equal("external", status.GetProperty("mode").GetString());
        // Both actions answer with success false and mode external rather than with an error
        // status.
        foreach (var action in new[] { "start", "stop" })
        {
            var answer = await (await client.PostAsync("/api/localmodels/" + action, null)).Content.ReadFromJsonAsync<JsonElement>();
            Assert.False(answer.GetProperty("success").GetBoolean());
            Assert.Equal("external", answer.GetProperty("mode").GetString());
        }

        // Install is refused with 422 for a foreign install.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await client.PostAsJsonAsync("/api/localmodels/install", new { })).StatusCode);
    }

    private static async Task<JsonElement> GetJsonAsync(HttpClient client, string route) =>
        JsonDocument.Parse(await client.GetStringAsync(route)).RootElement;
}
