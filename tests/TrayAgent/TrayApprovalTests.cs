using System.Collections.Concurrent;
using System.Net;
using NorvaNo.Core;
using NorvaNo.Tests.BootstrapCore.Environment;
using NorvaNo.Tests.Gateway;

namespace NorvaNo.Tests.TrayAgent;

/// <summary>
/// The tray's approval poller against the built gateway's approval routes: what the popup lists
/// and the decisions its buttons send.
/// </summary>
[Collection(EnvironmentCollection.Name)]
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public sealed class TrayApprovalTests(ToolsSupervisor tools) : IClassFixture<ToolsSupervisor>
{
    [Fact]
    public async Task A_held_write_is_approved_another_denied_and_an_exec_offers_three_scopes_kept_as_exact_argv()
    {
        // One poller serves the whole test, and every approval it reports queues into detected.
        using var poller = new ApprovalPollingService(tools.Host.AdminKey);
        var detected = new BlockingCollection<ApprovalSummary>();
        poller.NewApprovalsDetected += approvals => { foreach (var approval in approvals) detected.Add(approval); };
        // Waits up to 20 s and throws instead of hanging when no held approval shows up.
        ApprovalSummary Next() => detected.TryTake(out var approval, TimeSpan.FromSeconds(20)) ? approval : throw new TimeoutException();

        // Not awaited: the write stays held until the poller approves it, so awaiting here would
        // never return.
        var write = tools.AgentAsync("files/writetext", new { path = "tray.txt", content = "approved in the tray" });
        var held = Next();
        Assert.Equal("approved in the tray", held.Arguments["content"]);
        Assert.True(await poller.ApproveAsync(held.ApprovalId, held.CanonicalActionHash));
        Assert.Equal(HttpStatusCode.OK, (await write).Status);
        Assert.Equal("approved in the tray", File.ReadAllText(Path.Combine(tools.Workspace, "tray.txt")));

        var denied = tools.AgentAsync("files/writetext", new { path = "tray-denied.txt", content = "no" });
        held = Next();
        Assert.True(await poller.DenyAsync(held.ApprovalId, held.CanonicalActionHash));
        Assert.Equal(HttpStatusCode.Forbidden, (await denied).Status);
        Assert.False(File.Exists(Path.Combine(tools.Workspace, "tray-denied.txt")));

        var exec = tools.AgentAsync("process/execute", new { argv = """["/usr/bin/echo","from","tray"]""", cwd = tools.Workspace });
        held = Next();
        Assert.Equal(["once", "exact-argv", "binary"], held.ExecGrantTiers!);
        // Persist with the ExactArgv tier keeps a grant for this exact argv, unlike a one-time
        // approval.
        Assert.True(await poller.ApproveAsync(held.ApprovalId, held.CanonicalActionHash, "Persist", processTier: "ExactArgv"));
        Assert.Equal("from tray\n", (await exec).Body.GetProperty("executionResult").GetString());
        // This repeat never passes through Next, so it can only succeed through the persisted
        // grant, as the reason code confirms.
        var (status, again) = await tools.AgentAsync("process/execute", new { argv = """["/usr/bin/echo","from","tray"]""", cwd = tools.Workspace });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("exec-grant-exact-argv", again.GetProperty("reasonCodes")[0].GetString());
    }
}
