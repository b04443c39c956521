/*
 * Reads newline-delimited JSON-RPC messages from the agent on stdin and answers each one on its
 * own task, writing one reply line per request to stdout. Main checks the two agent variables,
 * builds the logger and a BridgeGatewayClient, and hands every non-empty line to AnswerAsync.
 * AnswerAsync answers initialize, ping and tools/list itself and passes tools/call to
 * BridgeTools.CallAsync with the gateway client; Reply builds every envelope. All replies share
 * one writer guarded by a semaphore, and once stdin closes the pending calls finish before Main
 * returns 0.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Logging;

namespace NorvaNo.McpBridge;

/// <summary>
/// The agents' <c>norvano</c> MCP server (OpenClaw <c>mcp.servers.norvano</c>, Hermes
/// <c>mcp_servers.norvano</c>): started by the agent with no arguments, it answers MCP over stdio
/// and sends each tools/call to the gateway as the agent <c>NORVANO_AGENT_ID</c>, signed with
/// <c>NORVANO_AGENT_SECRET</c>. Logs go to stderr and the mcpbridge log; stdout carries the MCP stream.
/// </summary>
internal static class Program
{
    public static async Task<int> Main()
    {
        var agentId = Environment.GetEnvironmentVariable("NORVANO_AGENT_ID");
        var agentSecret = Environment.GetEnvironmentVariable("NORVANO_AGENT_SECRET");
        // Whitespace-only values count as unset, so the process exits 1 before it builds a client
        // that would sign with an empty identity.
        if (string.IsNullOrWhiteSpace(agentId) || string.IsNullOrWhiteSpace(agentSecret))
        {
            Console.Error.WriteLine("NORVANO_AGENT_ID and NORVANO_AGENT_SECRET must be set (the agent fills the secret from the SecretStore's mcp-bridge/agent-secret).");
            return 1;
        }

        using var loggerFactory = NorvaNoLogging.CreateLoggerFactory(
            "mcpbridge", OpenClawService.GetNorvaNoDataDirectory(), new StderrLineSinkOptions { LinePrefix = "mcpbridge", Floor = LogLevel.Information });
        var logger = loggerFactory.CreateLogger("NorvaNo.McpBridge");
        var gatewayUrl = Environment.GetEnvironmentVariable("NORVANO_GATEWAY_URL") is { Length: > 0 } url
            ? url
            : OpenClawService.GetDefaultGatewayUrl();
        var gateway = new BridgeGatewayClient(new Uri(gatewayUrl), agentId, agentSecret);
        logger.LogInformation("Agent {AgentId}, gateway {GatewayUrl}", agentId, gatewayUrl);

        // No byte order mark, which would otherwise sit in front of the first JSON line; AutoFlush
        // sends each reply as soon as it is written.
        var utf8 = new UTF8Encoding(false);
        var agentOut = new StreamWriter(Console.OpenStandardOutput(), utf8) { AutoFlush = true };
        var agentOutLock = new SemaphoreSlim(1, 1);
        var calls = new List<Task>();
        using var agentIn = new StreamReader(Console.OpenStandardInput(), utf8);
        // Each request is answered on its own, so a call that waits for approval holds no other.
        while (await agentIn.ReadLineAsync().ConfigureAwait(false) is { } line)
        {
            if (line.Length > 0)
            {
                // The call runs off the read loop, so the next line is read while this one waits
                // on the gateway, whose client has no timeout. Replies can therefore come back out
                // of request order; the client matches them by id.
                calls.Add(Task.Run(async () =>
                {
                    if (await AnswerAsync(line, gateway, logger).ConfigureAwait(false) is not { } reply)
                    {
                        return;
                    }
                    // Calls finish at any moment, and the semaphore lets only one WriteLineAsync
                    // run at a time so two replies never mix within a line.
                    await agentOutLock.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        await agentOut.WriteLineAsync(reply).ConfigureAwait(false);
                    }
                    finally
                    {
                        agentOutLock.Release();
                    }
                }));
            }
        }

        // Stdin has closed, and waiting here lets calls still held at the gateway write their
        // replies before the process ends.
        await Task.WhenAll(calls).ConfigureAwait(false);
        return 0;
    }

    /// <summary>The reply line to one message; null for a notification.</summary>
    private static async Task<string?> AnswerAsync(string line, BridgeGatewayClient gateway, ILogger logger)
    {
        JsonObject? request;
        try
        {
            // Valid JSON that is not an object, such as an array, gives null here and is then
            // handled like a notification, with no reply.
            request = JsonNode.Parse(line) as JsonObject;
        }
        catch (JsonException)
        {
            // JSON-RPC parse error -32700, with a null id because none could be read.
            return Reply(null, error: (-32700, "Parse error"));
        }

        var id = request?["id"];
        var method = (string?)request?["method"];
        if (id is null)
        {
            return null;
        }

        switch (method)
        {
            case "initialize":
                // Echoes the protocol version the client offered, else a fixed default; the empty
                // tools object announces tool support.
                return Reply(id, new JsonObject
                {
                    ["protocolVersion"] = (string?)request!["params"]?["protocolVersion"] ?? "2025-06-18",
                    ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() },
                    ["serverInfo"] = new JsonObject
                    {
                        ["name"] = "NorvaNo.McpBridge",
                        ["version"] = Assembly.GetExecutingAssembly().GetName().Version?.ToString(),
                    },
                });
            case "ping":
                return Reply(id, new JsonObject());
            case "tools/list":
                return Reply(id, BridgeTools.List());
            case "tools/call":
                var toolName = (string?)request!["params"]?["name"];
                try
                {
                    var result = await BridgeTools.CallAsync(request["params"], gateway, CancellationToken.None).ConfigureAwait(false);
                    logger.LogInformation("tools/call {Tool}: {Outcome}", toolName, (bool?)result["isError"] == true ? "error" : "answered");
                    return Reply(id, result);
                }
                catch (HttpRequestException ex)
                {
                    logger.LogWarning("tools/call {Tool}: gateway unreachable: {Error}", toolName, ex.Message);
                    // An unreachable gateway is answered as a tool result with isError set, not as
                    // a JSON-RPC error, so the agent reads the message as the tool's output.
                    return Reply(id, BridgeTools.Result($"The NorvaNo gateway could not be reached: {ex.Message}", isError: true));
                }
            default:
                return Reply(id, error: (-32601, $"Method not found: {method}"));
        }
    }

    private static string Reply(JsonNode? id, JsonObject? result = null, (int Code, string Message)? error = null)
    {
        // DeepClone is needed because a JsonNode can have only one parent and id still belongs to
        // the parsed request.
        var reply = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id?.DeepClone() };
        if (error is { } e)
        {
            reply["error"] = new JsonObject { ["code"] = e.Code, ["message"] = e.Message };
        }
        else
        {
            reply["result"] = result;
        }
        return reply.ToJsonString();
    }
}
