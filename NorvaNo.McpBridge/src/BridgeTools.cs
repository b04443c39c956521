/*
 * Exposes a fixed table of five tools to the agent and passes each call to the gateway through
 * BridgeGatewayClient. List builds the tools/list answer from that table. CallAsync finds the tool
 * by name and turns its arguments into string parameters. It then checks the required ones, builds
 * an intent line and posts to the tool's route. The HTTP status of the gateway's reply picks the
 * text and the isError flag, which Result wraps as one text content item.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace NorvaNo.McpBridge;

/// <summary>
/// NorvaNo's governed tools as the agent sees them (names and parameters of the gateway's
/// GatewayMcpTools, and norvano_exec for the process route). Every call goes to the gateway, which
/// decides it; the answer follows what the gateway returned.
/// </summary>
internal static class BridgeTools
{
    /// <summary>One tool; its intent text is <c>{Intent}: {first property's value}</c>, as GatewayMcpTools words it.</summary>
    private sealed record Tool(string Name, string Description, string Route, string Intent, string[] Required, JsonObject Properties);

    /// <summary>
    /// A schema fragment for a string property with its description, used for every property except
    /// exec's argv.
    /// </summary>
    private static JsonObject Text(string description) => new() { ["type"] = "string", ["description"] = description };

    /// <summary>
    /// The order of each tool's Properties matters, because CallAsync puts the first property's
    /// value into the intent. That value is path, url or argv. Each of these is required, or
    /// defaulted for list_files, so the lookup always finds a key.
    /// </summary>
    private static readonly Tool[] All =
    [
        new("norvano_read_file", "Read a text file. Goes through NorvaNo's security pipeline.", "files/readtext", "Read file",
            ["path"], new JsonObject { ["path"] = Text("File path relative to workspace") }),
        new("norvano_write_file", "Write content to a file. May require human approval.", "files/writetext", "Write file",
            ["path", "content"], new JsonObject { ["path"] = Text("File path"), ["content"] = Text("Content to write") }),
        new("norvano_list_files", "List files in a directory.", "files/list", "List",
            [], new JsonObject { ["path"] = Text("Directory path") }),
        new("norvano_http_fetch", "Fetch a URL (GET only). Only allowed domains pass.", "http/fetch", "Fetch",
            ["url"], new JsonObject { ["url"] = Text("URL to fetch") }),
        new("norvano_exec", "Run a program. May require human approval.", "process/execute", "Run",
            ["argv", "cwd"], new JsonObject
            {
                ["argv"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "The program (absolute path) followed by its arguments" },
                ["cwd"] = Text("Absolute working directory"),
            }),
    ];

    /// <summary>The tools/list result.</summary>
    public static JsonObject List() => new()
    {
        ["tools"] = new JsonArray(All.Select(tool => (JsonNode)new JsonObject
        {
            // Properties is deep-cloned because a JsonNode can have only one parent. Attaching the
            // shared table's object directly would fail on the second List call.
            ["name"] = tool.Name,
            ["description"] = tool.Description,
            ["inputSchema"] = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = tool.Properties.DeepClone(),
                ["required"] = new JsonArray(tool.Required.Select(name => (JsonNode)name).ToArray()),
            },
        }).ToArray()),
    };

    /// <summary>The tools/call result: the gateway's decision on the call, as text.</summary>
    public static async Task<JsonObject> CallAsync(JsonNode? callParams, BridgeGatewayClient gateway, CancellationToken cancellationToken)
    {
        // A missing params object or name gives null, which matches no tool and ends in the
        // unknown-tool answer.
        var name = (string?)callParams?["name"];
        var tool = All.FirstOrDefault(t => t.Name == name);
        if (tool is null)
        {
            return Result($"Unknown tool '{name}'.", isError: true);
        }

        var parameters = new Dictionary<string, string>(StringComparer.Ordinal);
        // Missing or non-object arguments iterate as an empty object. String values pass through
        // as they are. Other values become their JSON text: argv ["/bin/ls","-l"] becomes the
        // string ["/bin/ls","-l"], and a JSON null becomes "".
        foreach (var (key, value) in callParams?["arguments"] as JsonObject ?? [])
        {
            // The gateway takes every parameter as a string; exec's argv is a string holding a JSON array.
            parameters[key] = value is JsonValue text && text.TryGetValue<string>(out var s) ? s : value?.ToJsonString() ?? "";
        }
        // Reports the first missing name in the table's order; write_file given only content
        // answers "Missing argument 'path'."
        if (tool.Required.FirstOrDefault(required => !parameters.ContainsKey(required)) is { } missing)
        {
            return Result($"Missing argument '{missing}'.", isError: true);
        }
        if (tool.Name == "norvano_list_files")
        {
            // Runs before the intent is built, so list_files without a path lists "." and the
            // intent reads "List: .". TryAdd keeps a path the caller gave.
            parameters.TryAdd("path", ".");
        }

        // For example, read_file with path notes.txt gives the intent "Read file: notes.txt".
        var intent = $"{tool.Intent}: {parameters[tool.Properties.First().Key]}";
        var (status, result) = await gateway.PostToolAsync(tool.Route, intent, parameters, cancellationToken).ConfigureAwait(false);
        // Null when the body was not a JSON object; the error texts then end with an empty
        // message.
        var message = (string?)result?["message"];
        // 202 is not marked as an error, because the action is only paused for approval. 403, 502,
        // 401 and any other status come back as errors.
        return status switch
        {
            HttpStatusCode.OK => Result((string?)result?["executionResult"] ?? "Executed successfully.", isError: false),
            HttpStatusCode.Accepted => Result(PendingApproval(result), isError: false),
            HttpStatusCode.Forbidden => Result($"🚫 Denied: {message}", isError: true),
            HttpStatusCode.BadGateway => Result($"⚠️ Failed: {message}", isError: true),
            HttpStatusCode.Unauthorized => Result("The NorvaNo gateway refused the bridge's credentials (401): check NORVANO_AGENT_ID and NORVANO_AGENT_SECRET.", isError: true),
            _ => Result($"The NorvaNo gateway answered {(int)status}: {message}", isError: true),
        };
    }

    private static string PendingApproval(JsonObject? result)
    {
        var approvalId = (string?)result?["approvalId"];
        // Only the first 8 characters of a longer approval id are shown as the reference. Shorter
        // ids are kept whole, and a null or empty id adds no reference.
        var shortId = approvalId?.Length > 8 ? approvalId[..8] : approvalId;
        var reference = string.IsNullOrEmpty(shortId) ? "" : $" (ref {shortId})";
        // An absent or unparsable expiresAt adds no expiry sentence. Minutes are rounded up with a
        // floor of 1: 90 seconds left gives ceil(1.5) = 2 min, and 10 seconds gives 1 min.
        var remaining = DateTimeOffset.TryParse((string?)result?["expiresAt"], out var expiresAt) ? expiresAt - DateTimeOffset.UtcNow : (TimeSpan?)null;
        var window = remaining is null ? ""
            : remaining > TimeSpan.Zero
                ? $" It expires in ~{Math.Max(1, (int)Math.Ceiling(remaining.Value.TotalMinutes))} min if not resolved."
                : " It has already expired - call the tool again to request a fresh approval.";
        return "⏳ NorvaNo paused this action for your approval" + reference +
               ". Approve or deny it in the NorvaNo dashboard → Approvals page, then call the tool again." + window;
    }

    /// <summary>
    /// The tools/call result shape: a content array holding one text item, plus the isError flag.
    /// </summary>
    public static JsonObject Result(string text, bool isError) => new()
    {
        ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
        ["isError"] = isError,
    };
}
