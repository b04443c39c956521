/*
 * Tests the dashboard's home summaries and the support bundle job against a GatewayHost child. The
 * home test writes network policy, exec grants, an openclaw config and the active-agent record
 * into the data folder before Start. After signing in, it reads them back through the exposure and
 * coverage routes. The two bundle tests start the job through RunSupportBundleAsync, which polls
 * its status. One checks the downloaded zip for expected entries and absent secrets; the other
 * plants a key-shaped log line and expects the job to fail and leave no file.
 */
using System.IO.Compression;
using System.Net;
using System.Text.Json;

namespace NorvaNo.Tests.Gateway;

/// <summary>The dashboard's home summaries and the support bundle job, through the built program.</summary>
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public sealed class HomeAndSupportTests
{
    [Fact]
    public async Task Home_reports_exposure_and_coverage_from_the_policy_files()
    {
        using var host = new GatewayHost();
        // Every input file is written before Start, so it is in place once the gateway is up.
        File.WriteAllText(Path.Combine(host.DataDirectory, "network-policy.json"),
            """{"schema":"network-policy/v1","allowed_hosts":[{"host":"api.example.org","added_at":"2026-01-01T00:00:00Z","source":"manual"}]}""");
        File.WriteAllText(Path.Combine(host.DataDirectory, "exec-grants.json"),
            """{"grants":[{"tier":"binary","program_path":"/usr/bin/git","argv_preview":"git status","created_at":"2026-01-02T00:00:00Z","origin_trigger_source":"Chat"}]}""");
        Directory.CreateDirectory(Path.Combine(host.DataDirectory, ".openclaw"));
        File.WriteAllText(Path.Combine(host.DataDirectory, ".openclaw", "openclaw.json"), "{}");
        Directory.CreateDirectory(Path.Combine(host.DataDirectory, "setup"));
        // Installed lists openclaw before hermes, and the coverage assertion below expects agents
        // in that order even though hermes is the active one.
        File.WriteAllText(Path.Combine(host.DataDirectory, "setup", "active-agent.json"), """{"version":1,"agent":"hermes","installed":["openclaw","hermes"]}""");
        host.Start();
        using var client = host.Client();
        // The home routes refuse a client with no session.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/home/exposure")).StatusCode);
        await GatewayProgramTests.SignInLocallyAsync(host, client);

        var exposure = JsonDocument.Parse(await client.GetStringAsync("/api/home/exposure")).RootElement;
        Assert.Equal("api.example.org", exposure.GetProperty("domains").GetProperty("entries")[0].GetProperty("host").GetString());
        Assert.Equal("/usr/bin/git", exposure.GetProperty("execGrants").GetProperty("entries")[0].GetProperty("programPath").GetString());

        var coverage = JsonDocument.Parse(await client.GetStringAsync("/api/home/coverage")).RootElement;
        Assert.Equal(["openclaw", "hermes"], coverage.GetProperty("agents").EnumerateArray().Select(a => a.GetProperty("agent").GetString()));
        // Index 0 is openclaw, matching the installed order.
        var openclaw = coverage.GetProperty("agents")[0];
        Assert.Equal("openclaw", openclaw.GetProperty("agent").GetString());
        Assert.True(openclaw.GetProperty("enforcementReadable").GetBoolean());
        Assert.Contains(openclaw.GetProperty("surfaces").EnumerateArray(), s => s.GetProperty("id").GetString() == "exec" && s.GetProperty("governanceClass").GetString() == "granted");
    }

    [Fact]
    public async Task Support_bundle_job_is_started_polled_and_downloaded_without_secrets()
    {
        using var host = new GatewayHost();
        host.Start();
        using var client = host.Client();
        await GatewayProgramTests.SignInLocallyAsync(host, client);

        var status = await RunSupportBundleAsync(client);

        Assert.Equal("succeeded", status.GetProperty("state").GetString());
        // The status names the file, and the download route takes that name as its last segment.
        var bytes = await client.GetByteArrayAsync("/api/admin/support-bundle/download/" + status.GetProperty("fileName").GetString());
        using var zip = new ZipArchive(new MemoryStream(bytes));
        Assert.Contains(zip.Entries, e => e.FullName == "facts/audit-summary.json");
        Assert.Contains(zip.Entries, e => e.FullName.StartsWith("logs/", StringComparison.Ordinal));
        // The vault key is read from the data folder so its text, as well as the admin key, can be
        // searched for in every entry.
        var vaultKey = File.ReadAllText(Path.Combine(host.DataDirectory, "keys", "secretstore.key")).Trim();
        foreach (var entry in zip.Entries)
        {
            // No entry may be a database file, checked by its name.
            Assert.DoesNotContain(".db", entry.FullName, StringComparison.Ordinal);
            using var reader = new StreamReader(entry.Open());
            var text = reader.ReadToEnd();
            Assert.DoesNotContain(host.AdminKey, text, StringComparison.Ordinal);
            Assert.DoesNotContain(vaultKey, text, StringComparison.Ordinal);
        }
    }

    [Fact]
    public async Task Support_bundle_aborts_and_leaves_no_zip_when_a_log_holds_key_material()
    {
        using var host = new GatewayHost();
        host.Start();
        // Written after Start, relying on the gateway having created logs/gatewayserver; the text
        // is shaped like a provider key.
        File.WriteAllText(Path.Combine(host.DataDirectory, "logs", "gatewayserver", "leak.log"),
            "provider said: sk-proj-" + new string('a', 32) + "\n");
        using var client = host.Client();
        await GatewayProgramTests.SignInLocallyAsync(host, client);

        var status = await RunSupportBundleAsync(client);

        Assert.Equal("failed", status.GetProperty("state").GetString());
        // The error names the sentinel-scan step that stopped the job.
        Assert.Contains("sentinel-scan", status.GetProperty("error").GetString());
        // The support folder must exist but hold no files, so no partial zip is left behind.
        Assert.Empty(Directory.GetFiles(Path.Combine(host.DataDirectory, "support")));
    }

    /// <summary>Starts the bundle job and polls its status until it is no longer running.</summary>
    private static async Task<JsonElement> RunSupportBundleAsync(HttpClient client)
    {
        // The job is accepted with 202 and then runs in the background.
        Assert.Equal(HttpStatusCode.Accepted, (await client.PostAsync("/api/admin/support-bundle", null)).StatusCode);
        JsonElement status = default;
        // At most 300 polls 100 ms apart, about 30 seconds; if the job is still running after
        // that, the last status is returned and the caller's state assertion decides.
        for (var poll = 0; poll < 300; poll++)
        {
            status = JsonDocument.Parse(await client.GetStringAsync("/api/admin/support-bundle")).RootElement;
            if (status.GetProperty("state").GetString() != "running") break;
            await Task.Delay(100);
        }

        return status;
    }
}
