/*
 * Sits between the agent and an upstream stdio MCP server. It starts the upstream from the
 * instance's record and relays lines both ways: upstream stdout goes to the agent unchanged, and
 * agent lines go to the upstream's stdin. Only tools/call requests that carry an id are held for
 * DecideAsync, which evaluates the tool name against the policy, asks the gateway about approval
 * when the policy neither allows nor denies, posts an audit event, and then either lets the line
 * through or answers it with ErrorResult. The relayed lines and the refusals share one stdout
 * writer under a semaphore, and the proxy exits with the upstream's exit code.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Bootstrap.Core.Integrations;
using NorvaNo.Bootstrap.Core.Policy;
using NorvaNo.Common.Security;
using NorvaNo.Common.Serialization;
using NorvaNo.Contracts.Audit;
using NorvaNo.Logging;

namespace NorvaNo.McpProxy;

/// <summary>
/// Runs in front of an integration's stdio MCP server (the agent starts it from the entry
/// McpProxyEntryBuilder writes: <c>--instance-id &lt;id&gt;</c>): starts the upstream named by the
/// instance's UpstreamRecord and relays MCP messages both ways, deciding each tools/call by the
/// instance's policy file. Logs go to stderr only; stdout carries the MCP stream.
/// </summary>
internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // This is checked before the arguments, so a missing key exits 1 without touching the data
        // folder. The key goes to ProxyGatewayClient for approvals and audit events.
        var adminKey = Environment.GetEnvironmentVariable("NORVANO_ADMIN_KEY");
        if (string.IsNullOrWhiteSpace(adminKey))
        {
            Console.Error.WriteLine("NORVANO_ADMIN_KEY is not set. The MCP proxy needs the gateway admin key (SecretStore proxy/admin-key).");
            return 1;
        }

        // The id is the word after --instance-id wherever the flag sits: ["--instance-id", "a1"]
        // gives "a1". A trailing flag with nothing after it gives null and prints the usage line.
        var idIndex = Array.IndexOf(args, "--instance-id");
        var instanceId = idIndex >= 0 && idIndex + 1 < args.Length ? args[idIndex + 1] : null;
        if (string.IsNullOrWhiteSpace(instanceId))
        {
            Console.Error.WriteLine("Usage: NorvaNo.McpProxy --instance-id <id>");
            return 1;
        }

        var dataDirectory = OpenClawService.GetNorvaNoDataDirectory();
        using var loggerFactory = NorvaNoLogging.CreateStderrOnlyLoggerFactory(
            "mcpproxy", dataDirectory, new StderrLineSinkOptions { LinePrefix = "mcpproxy", Floor = LogLevel.Information });
        var logger = loggerFactory.CreateLogger("NorvaNo.McpProxy");

        var upstream = McpUpstreams.Get(instanceId);
        if (upstream is null)
        {
            logger.LogError("No upstream record for instance {InstanceId} in {DataDirectory}", instanceId, dataDirectory);
            return 1;
        }

        // The policy file is read once at start, so edits to it apply only when the proxy is
        // started again.
        var policy = new IntegrationPolicyEngine(IntegrationPolicyLoader.Load(upstream.PolicyFile));
        var gatewayUrl = Environment.GetEnvironmentVariable("NORVANO_GATEWAY_URL") is { Length: > 0 } url
            ? url
            : OpenClawService.GetDefaultGatewayUrl();
        var gateway = new ProxyGatewayClient(new Uri(gatewayUrl), adminKey);
        logger.LogInformation(
            "Instance {InstanceId} ({Integration}), policy version {PolicyVersion}, gateway {GatewayUrl}",
            instanceId, upstream.IntegrationId, Environment.GetEnvironmentVariable("NORVANO_POLICY_VERSION"), gatewayUrl);

        var utf8 = new UTF8Encoding(false);
        var startInfo = new ProcessStartInfo(upstream.Command)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardInputEncoding = utf8,
            StandardOutputEncoding = utf8,
            UseShellExecute = false,
        };
        foreach (var arg in upstream.Args)
        {
            startInfo.ArgumentList.Add(arg);
        }
        // Literal values; SecretRefs reach this process's environment already resolved by the agent,
        // and the upstream inherits it.
        foreach (var (name, value) in upstream.Env)
        {
            // Only values that read as a JSON string are set on the child; any other value is
            // skipped.
            if (value is JsonValue literal && literal.TryGetValue<string>(out var text))
            {
                startInfo.Environment[name] = text;
            }
        }

        using var child = Process.Start(startInfo)!;
        var agentOut = new StreamWriter(Console.OpenStandardOutput(), utf8) { AutoFlush = true };
        var agentOutLock = new SemaphoreSlim(1, 1);

        // Both the upstream relay and the refusals from DecideAsync write to the agent; the
        // semaphore keeps their lines whole.
        async Task WriteToAgentAsync(string line)
        {
            await agentOutLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await agentOut.WriteLineAsync(line).ConfigureAwait(false);
            }
            finally
            {
                agentOutLock.Release();
            }
        }

        var upstreamToAgent = Task.Run(async () =>
        {
            // Upstream lines pass through unread, responses and notifications alike. The loop ends
            // when the upstream closes its stdout.
            while (await child.StandardOutput.ReadLineAsync().ConfigureAwait(false) is { } line)
            {
                await WriteToAgentAsync(line).ConfigureAwait(false);
            }
        });

        var agentToUpstream = Task.Run(async () =>
        {
            using var agentIn = new StreamReader(Console.OpenStandardInput(), utf8);
            while (await agentIn.ReadLineAsync().ConfigureAwait(false) is { } line)
            {
                // A line that does not parse stays null and is relayed as it is, leaving the
                // upstream to answer it.
                JsonNode? message = null;
                try
                {
                    message = JsonNode.Parse(line);
                }
                catch (JsonException)
                {
                }

                // Notifications and every other method go straight to the upstream. A refused call
                // never reaches the upstream, and the agent gets the refusal under its own id.
                if (message is JsonObject request && (string?)request["method"] == "tools/call" && request["id"] is { } id)
                {
                    var refusal = await DecideAsync(request, id, policy, gateway, logger).ConfigureAwait(false);
                    if (refusal is not null)
                    {
                        await WriteToAgentAsync(refusal).ConfigureAwait(false);
                        continue;
                    }
                }

                // Flushing each line makes the message reach the upstream now, not when the
                // writer's buffer fills.
                await child.StandardInput.WriteLineAsync(line).ConfigureAwait(false);
                await child.StandardInput.FlushAsync().ConfigureAwait(false);
            }

            child.StandardInput.Close();
        });

        // The agent closing stdin ends the upstream in turn; an upstream that exits ends the proxy.
        await Task.WhenAny(upstreamToAgent, agentToUpstream).ConfigureAwait(false);
        // Whichever side ended first, the proxy waits for the upstream's stdout to end, so every
        // upstream line is relayed before it exits. The agent-to-upstream task is not awaited.
        await upstreamToAgent.ConfigureAwait(false);
        await child.WaitForExitAsync().ConfigureAwait(false);
        logger.LogInformation("Upstream exited with {ExitCode}", child.ExitCode);
        return child.ExitCode;
    }

    /// <summary>
    /// The policy's decision on one tools/call, posted as an audit event. Returns null when the
    /// call is to be relayed, else the result line the agent gets instead.
    /// </summary>
    private static async Task<string?> DecideAsync(
        JsonObject request, JsonNode id, IntegrationPolicyEngine policy, ProxyGatewayClient gateway, ILogger logger)
    {
        // An absent name becomes empty and is evaluated as such. Absent arguments become an empty
        // object, so there is always JSON to hash and send.
        var toolName = (string?)request["params"]?["name"] ?? "";
        var argumentsJson = CanonicalJson.Serialize(request["params"]?["arguments"] ?? new JsonObject());
        var argumentsHash = HashChain.ComputeHash(argumentsJson, null);
        var correlationId = Guid.NewGuid().ToString("N");

        string eventType;
        string message;
        string? refusal;
        try
        {
            switch (policy.Evaluate(toolName))
            {
                case IntegrationToolDecision.Allow:
                    (eventType, message, refusal) = (AuditEventType.McpToolAllowed, $"Tool '{toolName}' allowed by policy.", null);
                    break;
                case IntegrationToolDecision.Deny deny:
                    (eventType, message, refusal) = (AuditEventType.McpToolDenied, deny.Reason, deny.Reason);
                    break;
                // Any decision other than Allow or Deny asks the gateway for an approval for this
                // tool and its arguments. A status of "approved", in any case, relays the call.
                // "pending" refuses it as McpApprovalRequested, and any other status, such as
                // "rejected", refuses it as McpToolDenied.
                default:
                    var approval = await gateway.FindOrCreateApprovalAsync(toolName, argumentsJson, argumentsHash, CancellationToken.None).ConfigureAwait(false);
                    if (string.Equals(approval.Status, "approved", StringComparison.OrdinalIgnoreCase))
                    {
                        (eventType, message, refusal) = (AuditEventType.McpApprovalGranted, $"Tool '{toolName}' relayed under approval {approval.ApprovalId}.", null);
                    }
                    else
                    {
                        // A null status shows as pending in this text, which is also the refusal
                        // the agent reads.
                        message = $"Tool '{toolName}' needs approval: approval {approval.ApprovalId} is {approval.Status ?? "pending"}. Call it again once it is approved.";
                        eventType = string.Equals(approval.Status, "pending", StringComparison.OrdinalIgnoreCase)
                            ? AuditEventType.McpApprovalRequested
                            : AuditEventType.McpToolDenied;
                        refusal = message;
                    }
                    break;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or ArgumentException)
        {
            // Gateway, timeout, JSON and argument failures refuse the call without posting an
            // audit event; other exception types are not caught here.
            logger.LogWarning("tools/call {Tool} refused: {Error}", toolName, ex.Message);
            return ErrorResult(id, $"Tool '{toolName}' could not be checked against the NorvaNo gateway: {ex.Message}");
        }

        // The audit post comes after the decision and cannot change it: a failed post is only
        // logged, and the call is still relayed or refused as decided.
        logger.LogInformation("tools/call {Tool}: {EventType}", toolName, eventType);
        try
        {
            await gateway.PostAuditEventAsync(
                new ProxyGatewayClient.AuditBody(eventType, correlationId, message, toolName, argumentsHash),
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            logger.LogWarning("Audit event {EventType} not recorded: {Error}", eventType, ex.Message);
        }

        // Null relays the original line; otherwise the refusal goes back as a tool result with
        // isError set.
        return refusal is null ? null : ErrorResult(id, refusal);
    }

    /// <summary>A tools/call result with isError set, answering the agent's request id.</summary>
    private static string ErrorResult(JsonNode id, string text) => new JsonObject
    {
        ["jsonrpc"] = "2.0",
        ["id"] = id.DeepClone(),
        ["result"] = new JsonObject
        {
            ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
            ["isError"] = true,
        },
    }.ToJsonString();
}
