/*
 * Writes a workspace root and an allowed domain straight into the data folder's policy files, then
 * starts, stops and restarts the gateway. The home exposure route must still list both afterwards.
 */
using System.Text.Json;
using NorvaNo.Common.Filesystem;

namespace NorvaNo.Tests.Gateway;

/// <summary>The settings stores rehydrate at the built gateway's start.</summary>
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public sealed class StoreRehydrationTests
{
    [Fact]
    public async Task Workspace_root_and_allowed_domain_saved_before_a_restart_hold_after_it()
    {
        using var host = new GatewayHost();
        // The workspace lives under the data folder; FullName gives the absolute path that the
        // exposure entry is compared with at the end.
        var workspace = Directory.CreateDirectory(Path.Combine(host.DataDirectory, "projects", "site")).FullName;
        // A root being configured resolves with no roots yet, as the store resolves it.
        using (var resolved = RealPathResolver.Resolve(workspace, [], PathOperationIntent.WorkspaceConfiguration))
        {
            Assert.True(resolved.Success);
            // The policy entry takes the resolver's locator path and fingerprint inside the using
            // block, so the resolution is disposed before the host starts.
            File.WriteAllText(Path.Combine(host.DataDirectory, "workspace-policy.json"), JsonSerializer.Serialize(new
            {
                schema = "workspace-policy/v3",
                roots = new[] { new { path = resolved.Snapshot!.LocatorPath, added_at = DateTimeOffset.UtcNow, write_trusted = true, source = "manual", identity_fingerprint = resolved.Snapshot.Fingerprint } },
            }));
        }

        File.WriteAllText(Path.Combine(host.DataDirectory, "network-policy.json"),
            """{"schema":"network-policy/v1","allowed_hosts":[{"host":"docs.example.org","added_at":"2026-01-01T00:00:00Z","source":"manual"}]}""");
        // Start, stop, start: the checks run against a host that has already been through one
        // restart with the files in place.
        host.Start();
        host.Stop();
        host.Start();
        using var client = host.Client();
        await GatewayProgramTests.SignInLocallyAsync(host, client);

        var exposure = JsonDocument.Parse(await client.GetStringAsync("/api/home/exposure")).RootElement;
        // Compared with the directory's FullName, not the locator path written to the file.
        Assert.Equal(workspace, exposure.GetProperty("workspaces").GetProperty("entries")[0].GetProperty("path").GetString());
        Assert.Equal("docs.example.org", exposure.GetProperty("domains").GetProperty("entries")[0].GetProperty("host").GetString());
    }
}
