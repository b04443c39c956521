using System.Diagnostics;
using System.Text.Json.Nodes;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace NorvaNo.Tests.AgentMailBridge;

/// <summary>The built bridge, spoken to over stdio, against the AgentMail stand-in.</summary>
public sealed class AgentMailBridgeTests(AgentMailFixture fixture) : IClassFixture<AgentMailFixture>
{
    /// <summary>
    /// Returns the text of the result's one text block; Single throws if the tool answered with
    /// none or with several.
    /// </summary>
    private async Task<string> CallAsync(string tool, Dictionary<string, object?> arguments)
    {
        var result = await fixture.Client.CallToolAsync(tool, arguments);
        return result.Content.OfType<TextContentBlock>().Single().Text;
    }

    [Fact]
    public async Task ToolsList_ShowsBothTools()
    {
        var tools = await fixture.Client.ListToolsAsync();

        // Order sorts the names, so the order in which the bridge lists its tools does not matter.
        Assert.Equal(["agentmail_list_messages", "agentmail_read_message"], tools.Select(t => t.Name).Order());
    }

    [Theory]
    [InlineData(null, null, new[] { "m3", "m2", "m1" })]
    [InlineData("ops@agentmail.to", 1, new[] { "m2" })]
    public async Task ListMessages_OptionalInboxAndLimit(string? inbox, int? limit, string[] expectedIds)
    {
        // Absent optional arguments are left out of the dictionary rather than sent as null.
        var arguments = new Dictionary<string, object?>();
        if (inbox is not null) arguments["inbox"] = inbox;
        if (limit is not null) arguments["limit"] = limit;

        var page = JsonNode.Parse(await CallAsync("agentmail_list_messages", arguments))!;

        Assert.Equal(expectedIds, page["messages"]!.AsArray().Select(m => (string?)m!["message_id"]));
    }

    [Fact]
    public async Task ReadMessage_ById_ReturnsBody()
    {
        var message = JsonNode.Parse(await CallAsync("agentmail_read_message", new() { ["messageId"] = "m2" }))!;

        Assert.Equal("body two", (string?)message["text"]);
    }

    [Fact]
    public async Task ReadMessage_UnknownId_ReturnsErrorBodyAsText()
    {
        var text = await CallAsync("agentmail_read_message", new() { ["messageId"] = "nope" });

        Assert.Equal("NotFoundError", (string?)JsonNode.Parse(text)!["name"]);
    }

    [Fact]
    public async Task WithoutApiKey_ExitsOneWithMessage()
    {
        var psi = new ProcessStartInfo(AgentMailFixture.BridgeExe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        psi.Environment.Remove("AGENTMAIL_API_KEY");
        using var process = Process.Start(psi)!;
        // Both pipes are read while the process runs, so a full output buffer cannot stall its
        // exit.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();

        Assert.Equal(1, process.ExitCode);
        Assert.Contains("AGENTMAIL_API_KEY is not set", await stderr);
        Assert.Equal("", await stdout);
    }

    [Fact]
    public async Task Stdout_CarriesOnlyTheMcpStream()
    {
        var psi = new ProcessStartInfo(AgentMailFixture.BridgeExe)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        psi.Environment["AGENTMAIL_API_KEY"] = AgentMailFixture.ApiKey;
        psi.Environment["AGENTMAIL_API_BASE"] = fixture.ApiBase;
        using var process = Process.Start(psi)!;
        var stderr = process.StandardError.ReadToEndAsync();
        await process.StandardInput.WriteLineAsync(
            """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18","capabilities":{},"clientInfo":{"name":"test","version":"1"}}}""");
        await process.StandardInput.FlushAsync();
        // The reply to initialize is read before stdin is closed; closing stdin then ends the
        // session, and the loop gathers whatever else was written until end of stream.
        var lines = new List<string> { (await process.StandardOutput.ReadLineAsync())! };
        process.StandardInput.Close();
        while (await process.StandardOutput.ReadLineAsync() is { } line)
        {
            lines.Add(line);
        }
        await process.WaitForExitAsync();

        // Stderr must have received something, while every stdout line has to parse as JSON with
        // jsonrpc 2.0.
        Assert.NotEmpty(await stderr);
        Assert.All(lines, l => Assert.Equal("2.0", (string?)JsonNode.Parse(l)!["jsonrpc"]));
    }
}
