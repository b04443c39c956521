using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using NorvaNo.Tests.BootstrapCore.Environment;
using NorvaNo.Tests.Gateway;

namespace NorvaNo.Tests.McpBridge;

/// <summary>
/// The built MCP bridge (artifacts/install/mcpbridge) started as OpenClaw's <c>norvano</c> entry
/// starts it, against the supervisor's gateway: the bridge agent's id and secret in its environment.
/// </summary>
[Collection(EnvironmentCollection.Name)]
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public sealed class McpBridgeTests(ToolsSupervisor tools) : IClassFixture<ToolsSupervisor>
{
    /// <summary>
    /// The bridge runs as a stdio child process. The gateway address, agent id, secret and data
    /// folder come only from its environment.
    /// </summary>
    private Task<McpClient> StartAsync(string secret) =>
        McpClient.CreateAsync(new StdioClientTransport(new StdioClientTransportOptions
        {
            Name = "norvano",
            Command = Path.Combine(TestPaths.RepositoryRoot(), "artifacts/install/mcpbridge/NorvaNo.McpBridge"),
            EnvironmentVariables = new Dictionary<string, string?>
            {
                ["NORVANO_GATEWAY_URL"] = "http://127.0.0.1:5100",
                ["NORVANO_AGENT_ID"] = "openclaw-mcp-bridge",
                ["NORVANO_AGENT_SECRET"] = secret,
                ["NORVANO_DATA_DIR"] = tools.Host.DataDirectory,
            },
        }));

    private static string Text(CallToolResult result) => result.Content.OfType<TextContentBlock>().Single().Text;

    [Fact]
    public async Task The_bridge_lists_the_governed_tools_reads_through_the_gateway_holds_an_exec_for_approval_and_reports_a_refused_secret()
    {
        await using var bridge = await StartAsync(tools.BridgeSecret);

        // Unlike the gateway's /mcp list, the bridge also offers norvano_exec.
        Assert.Equal(["norvano_exec", "norvano_http_fetch", "norvano_list_files", "norvano_read_file", "norvano_write_file"],
            (await bridge.ListToolsAsync()).Select(t => t.Name).Order());
        Assert.Equal("hello from the workspace", Text(await bridge.CallToolAsync("norvano_read_file", new Dictionary<string, object?> { ["path"] = "note.txt" })));

        // Converted to a task and not awaited, because the exec is held until the tray approves
        // it.
        var run = bridge.CallToolAsync("norvano_exec", new Dictionary<string, object?> { ["argv"] = new[] { "/usr/bin/echo", "from", "the bridge" }, ["cwd"] = tools.Workspace }).AsTask();
        var pending = await tools.PendingAsync("Process", "Execute");
        // The argv array reaches the gateway as a JSON string without the program. "the bridge"
        // stays a single argument.
        Assert.Equal("""["from","the bridge"]""", pending.GetProperty("canonicalisedArguments").GetProperty("args").GetString());
        await tools.AdminAsync(HttpMethod.Post, $"/api/approvals/{pending.GetProperty("approvalId").GetString()}/approve",
            new { canonicalActionHash = pending.GetProperty("canonicalActionHash").GetString(), reason = "Approved from tray" });
        Assert.Equal("from the bridge\n", Text(await run));

        // A wrong secret does not stop the bridge starting. The refusal comes back as an error
        // result on the first call.
        await using var wrong = await StartAsync("not-the-secret");
        var refused = await wrong.CallToolAsync("norvano_read_file", new Dictionary<string, object?> { ["path"] = "note.txt" });
        Assert.True(refused.IsError);
        Assert.Contains("refused", Text(refused));
    }
}
