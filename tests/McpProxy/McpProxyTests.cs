using System.Diagnostics;
using System.Net.Http.Json;
using Microsoft.Data.Sqlite;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using System.Text.Json.Nodes;

namespace NorvaNo.Tests.McpProxy;

/// <summary>The proxy's jobs, through the built program between an MCP client and the AgentMail bridge.</summary>
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public sealed class McpProxyTests(McpProxyFixture fixture) : IClassFixture<McpProxyFixture>
{
    private static string Text(CallToolResult result) => result.Content.OfType<TextContentBlock>().Single().Text;

    [Fact]
    public async Task Initialize_and_tools_list_come_from_the_upstream()
    {
        // The server name is the upstream's, passed through the proxy unchanged.
        Assert.Equal("NorvaNo.Integrations.AgentMailBridge", fixture.Mail.ServerInfo.Name);
        var tools = await fixture.Mail.ListToolsAsync();

        Assert.Equal(["agentmail_list_messages", "agentmail_read_message"], tools.Select(t => t.Name).Order());
    }

    [Fact]
    public async Task Allowed_tool_returns_the_stand_ins_messages_and_the_audit_chain_holds_the_decision()
    {
        var result = await fixture.Mail.CallToolAsync("agentmail_list_messages", new Dictionary<string, object?> { ["inbox"] = "ops@agentmail.to" });

        // IsError may be null; only true counts as failure.
        Assert.NotEqual(true, result.IsError);
        Assert.Equal(["m2", "m1"], JsonNode.Parse(Text(result))!["messages"]!.AsArray().Select(m => (string?)m!["message_id"]));
        var events = AuditEvents();
        Assert.Contains(events, e => e.Type == "mcp.tool.allowed" && e.Tool == "agentmail_list_messages");
        // Each event's PrevHash equals the EventHash of the event before it, in sequence order.
        Assert.All(events.Zip(events.Skip(1)), pair => Assert.Equal(pair.First.Hash, pair.Second.PrevHash));
    }

    [Fact]
    public async Task Approval_tool_is_pending_in_the_trays_list_until_approved_then_relayed()
    {
        var arguments = new Dictionary<string, object?> { ["messageId"] = "m2" };
        // While the approval is pending, the call returns an error at once instead of waiting.
        var first = await fixture.Mail.CallToolAsync("agentmail_read_message", arguments);

        using var tray = fixture.Gateway.Client();
        tray.DefaultRequestHeaders.Add("X-Admin-Key", fixture.Gateway.AdminKey);
        // Exactly one pending approval for this tool is expected.
        var pending = JsonNode.Parse(await tray.GetStringAsync("/api/approvals/pending"))!.AsArray()
            .Single(a => (string?)a!["tool"] == "agentmail_read_message")!;
        var approvalId = (string)pending["approvalId"]!;
        Assert.True(first.IsError);
        Assert.Contains($"approval {approvalId} is pending", Text(first));

        var approved = await tray.PostAsJsonAsync($"/api/approvals/{approvalId}/approve",
            new { canonicalActionHash = (string?)pending["canonicalActionHash"], reason = "Approved from tray" });
        Assert.True(approved.IsSuccessStatusCode);
        // The identical call, made after approval, is relayed to the upstream.
        var second = await fixture.Mail.CallToolAsync("agentmail_read_message", arguments);

        Assert.NotEqual(true, second.IsError);
        Assert.Equal("body two", (string?)JsonNode.Parse(Text(second))!["text"]);
        Assert.Contains(AuditEvents(), e => e.Type == "mcp.approval.granted" && e.Tool == "agentmail_read_message");

        // Each approval is used once: the next call asks again, and a denial is what it then reports.
        Assert.True((await fixture.Mail.CallToolAsync("agentmail_read_message", arguments)).IsError);
        var again = JsonNode.Parse(await tray.GetStringAsync("/api/approvals/pending"))!.AsArray()
            .Single(a => (string?)a!["tool"] == "agentmail_read_message")!;
        Assert.True((await tray.PostAsJsonAsync($"/api/approvals/{again["approvalId"]}/deny",
            new { canonicalActionHash = (string?)again["canonicalActionHash"], reason = "Denied from tray" })).IsSuccessStatusCode);
        var denied = await fixture.Mail.CallToolAsync("agentmail_read_message", arguments);
        Assert.True(denied.IsError);
        Assert.Contains($"approval {again["approvalId"]} is denied", Text(denied));
    }

    [Fact]
    public async Task Denied_tool_returns_an_error_and_never_reaches_the_upstream()
    {
        // The "tee" instance records what the proxy sends upstream in TeeLog, and its policy
        // denies this tool.
        await using var client = await fixture.StartAsync("tee");

        var result = await client.CallToolAsync("agentmail_list_messages", new Dictionary<string, object?>());

        Assert.True(result.IsError);
        Assert.Contains("denied", Text(result));
        var sent = await File.ReadAllTextAsync(fixture.TeeLog);
        // Traffic did reach the upstream, but no tools/call was among it.
        Assert.Contains("\"jsonrpc\"", sent);
        Assert.DoesNotContain("tools/call", sent);
        Assert.Contains(AuditEvents(), e => e.Type == "mcp.tool.denied" && e.Tool == "agentmail_list_messages");
    }

    [Fact]
    public async Task Without_the_admin_key_the_proxy_exits_non_zero_at_once()
    {
        var startInfo = new ProcessStartInfo(McpProxyFixture.ProxyExe)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        startInfo.ArgumentList.Add("--instance-id");
        startInfo.ArgumentList.Add("mail");
        foreach (var (name, value) in fixture.ProxyEnvironment()) startInfo.Environment[name] = value;
        // The key is removed from a copy of the fixture's environment; the test process is not
        // affected.
        startInfo.Environment.Remove("NORVANO_ADMIN_KEY");
        using var process = Process.Start(startInfo)!;
        // stderr is read before the wait so a full pipe cannot block the child's exit.
        var stderr = process.StandardError.ReadToEndAsync();

        Assert.True(process.WaitForExit(10_000));
        Assert.NotEqual(0, process.ExitCode);
        Assert.Contains("NORVANO_ADMIN_KEY", await stderr);
        // stdout is the MCP channel and must stay empty on a startup failure.
        Assert.Equal("", await process.StandardOutput.ReadToEndAsync());
    }

    private List<(string Type, string? Tool, string Hash, string? PrevHash)> AuditEvents()
    {
        // Read-only with pooling off, so the gateway's database file is neither written nor kept
        // open.
        using var connection = new SqliteConnection($"Data Source={Path.Combine(fixture.Gateway.DataDirectory, "gateway.db")};Mode=ReadOnly;Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT EventType, Tool, EventHash, PrevHash FROM AuditEvents ORDER BY SequenceNumber";
        using var reader = command.ExecuteReader();
        var events = new List<(string, string?, string, string?)>();
        while (reader.Read())
            events.Add((reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetString(1), reader.GetString(2), reader.IsDBNull(3) ? null : reader.GetString(3)));
        return events;
    }
}
