// Stand-in for the Hermes API server's /v1 routes NorvaNo calls (all need `Authorization: Bearer <API_SERVER_KEY>`;
// errors are {"error": {"message", "code"}}):
//   POST /v1/runs {model, messages, session_id} (X-Hermes-Session-Key) -> 202 {run_id}
//        the run replies to the last user message; a message asking to run a command ("run <command>")
//        first waits on an approval (approval.requested), as Hermes does for a dangerous command
//   GET  /v1/runs/{id}                -> {run_id, status, output, error, session_id, model}
//   GET  /v1/runs/{id}/events         -> SSE, one `data: {"event", "run_id", "data"}` line per event:
//        run.started {session_key}, message.delta {delta}, approval.requested {command, description},
//        approval.resolved {choice}, tool.started/tool.completed {tool, args}, run.completed {output},
//        run.cancelled
//   POST /v1/runs/{id}/approval {choice: once|session|always|deny} -> {choice, resolved}
//   POST /v1/runs/{id}/stop           -> {run_id, status}
//   GET  /v1/models                   -> {data: [{id, root, parent}]}: hermes-agent and config.yaml's model.default
//   GET  /v1/capabilities             -> {features: {...}} of this server
//   GET  /v1/toolsets                 -> {data: [...]}: Hermes's toolsets, those in config.yaml's disabled_toolsets disabled
//   GET  /v1/skills                   -> {data: [...]}: the skills under $HERMES_HOME/skills/<name>/SKILL.md
//   POST /v1/chat/completions {messages, stream} (X-Hermes-Session-Id) -> an OpenAI-style completion (SSE when stream)
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Channels;

static class RunsApi
{
    private static readonly TimeSpan ApprovalTimeout = TimeSpan.FromMinutes(2);
    private static readonly Regex s_runCommand = new(@"\brun\s+(?:the\s+command\s+)?[`""']?(?<cmd>[^`""']+?)[`""']?\s*$", RegexOptions.IgnoreCase);

    // Hermes's own toolsets and the tools each holds.
    private static readonly (string Name, string[] Tools)[] s_toolsets =
    [
        ("terminal", ["terminal", "process"]),
        ("file", ["read_file", "write_file", "patch", "search_files"]),
        ("web", ["web_search", "web_extract"]),
        ("browser", ["browser_navigate", "browser_snapshot"]),
        ("skills", ["skills_list", "skill_view"]),
        ("memory", ["memory"]),
        ("todo", ["todo"]),
    ];

    private static readonly ConcurrentDictionary<string, Run> s_runs = new(StringComparer.Ordinal);

    private sealed class Run(string id, string? sessionId, string model)
    {
        public string Id { get; } = id;
        public string? SessionId { get; } = sessionId;
        public string Model { get; } = model;
        public string Status { get; set; } = "running";
        public string? Output { get; set; }
        public Channel<JsonObject> Events { get; } = Channel.CreateUnbounded<JsonObject>();
        public TaskCompletionSource<string> Approval { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public CancellationTokenSource Stop { get; } = new();

        public void Emit(string name, JsonObject data)
            => Events.Writer.TryWrite(new JsonObject { ["event"] = name, ["run_id"] = Id, ["data"] = data });
    }

    public static void Map(WebApplication app, string? apiKey, string home)
    {
        var v1 = app.MapGroup("/v1").AddEndpointFilter(async (context, next) =>
            !string.IsNullOrEmpty(apiKey) && context.HttpContext.Request.Headers.Authorization == "Bearer " + apiKey
                ? await next(context)
                : Failure(401, "Invalid API key", "invalid_api_key"));

        v1.MapPost("/runs", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject;
            var message = (body?["messages"] as JsonArray)?.LastOrDefault(m => (string?)m?["role"] == "user")?["content"]?.ToString();
            if (string.IsNullOrWhiteSpace(message))
            {
                return Failure(400, "messages must end with a user message", "invalid_request");
            }

            var run = new Run(Guid.NewGuid().ToString(), (string?)body!["session_id"], (string?)body["model"] ?? "hermes-agent");
            s_runs[run.Id] = run;
            var sessionKey = request.Headers["X-Hermes-Session-Key"].ToString();
            _ = Task.Run(() => ExecuteAsync(run, message, string.IsNullOrEmpty(sessionKey) ? "hermes-" + run.Id[..8] : sessionKey));
            return Results.Json(new { run_id = run.Id, status = run.Status }, statusCode: 202);
        });

        v1.MapGet("/runs/{id}", (string id) => s_runs.TryGetValue(id, out var run)
            ? Results.Json(new { run_id = run.Id, status = run.Status, output = run.Output, error = (string?)null, session_id = run.SessionId, model = run.Model })
            : Failure(404, $"run {id} not found", "not_found"));

        v1.MapGet("/runs/{id}/events", async (string id, HttpResponse response, CancellationToken ct) =>
        {
            if (!s_runs.TryGetValue(id, out var run))
            {
                await Failure(404, $"run {id} not found", "not_found").ExecuteAsync(response.HttpContext);
                return;
            }

            response.ContentType = "text/event-stream";
            await foreach (var evt in run.Events.Reader.ReadAllAsync(ct))
            {
                await response.WriteAsync($"event: {evt["event"]}\ndata: {evt.ToJsonString()}\n\n", ct);
                await response.Body.FlushAsync(ct);
            }
        });

        v1.MapPost("/runs/{id}/approval", async (string id, HttpRequest request) =>
        {
            var choice = (string?)(await JsonNode.ParseAsync(request.Body))?["choice"];
            if (choice is not ("once" or "session" or "always" or "deny"))
            {
                return Failure(400, "choice must be once, session, always or deny", "invalid_request");
            }

            if (!s_runs.TryGetValue(id, out var run))
            {
                return Failure(404, $"run {id} not found", "not_found");
            }

            var resolved = run.Approval.TrySetResult(choice) ? 1 : 0;
            return Results.Json(new { choice, resolved });
        });

        v1.MapPost("/runs/{id}/stop", (string id) =>
        {
            if (!s_runs.TryGetValue(id, out var run))
            {
                return Failure(404, $"run {id} not found", "not_found");
            }

            run.Stop.Cancel();
            return Results.Json(new { run_id = run.Id, status = run.Status });
        });

        v1.MapGet("/models", () =>
        {
            var models = new List<string> { "hermes-agent" };
            if (ReadConfigValue(home, "model", "default") is { Length: > 0 } configured && !models.Contains(configured))
            {
                models.Add(configured);
            }

            return Results.Json(new { @object = "list", data = models.Select(m => new { id = m, root = m, parent = (string?)null }) });
        });

        v1.MapGet("/capabilities", () => Results.Json(new
        {
            features = new
            {
                run_submission = true, run_status = true, run_events_sse = true, run_stop = true, run_approval_response = true,
                tool_progress_events = true, approval_events = true, chat_completions = true, skills_api = true,
            },
        }));

        v1.MapGet("/toolsets", () =>
        {
            var disabled = ReadDisabledToolsets(home);
            return Results.Json(new
            {
                data = s_toolsets.Select(t => new { name = t.Name, label = t.Name, description = $"Hermes {t.Name} tools", enabled = !disabled.Contains(t.Name), configured = true, tools = t.Tools }),
            });
        });

        v1.MapGet("/skills", () =>
        {
            var root = Path.Combine(home, "skills");
            var skills = Directory.Exists(root)
                ? Directory.EnumerateFiles(root, "SKILL.md", SearchOption.AllDirectories).Select(file => new
                {
                    name = Path.GetFileName(Path.GetDirectoryName(file)!),
                    description = FrontMatter(file, "description") ?? "",
                    category = FrontMatter(file, "category") ?? Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(file)!)!),
                }).ToList()
                : [];
            return Results.Json(new { data = skills });
        });

        v1.MapPost("/chat/completions", async (HttpRequest request, HttpResponse response) =>
        {
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject;
            var message = (body?["messages"] as JsonArray)?.LastOrDefault(m => (string?)m?["role"] == "user")?["content"]?.ToString() ?? "";
            var reply = Reply(message);
            var model = (string?)body?["model"] ?? "hermes-agent";
            if ((bool?)body?["stream"] != true)
            {
                await Results.Json(new
                {
                    id = "chatcmpl-" + Guid.NewGuid().ToString("N")[..12], @object = "chat.completion", model,
                    choices = new[] { new { index = 0, message = new { role = "assistant", content = reply }, finish_reason = "stop" } },
                }).ExecuteAsync(response.HttpContext);
                return;
            }

            response.ContentType = "text/event-stream";
            foreach (var word in Words(reply))
            {
                var chunk = new { @object = "chat.completion.chunk", model, choices = new[] { new { index = 0, delta = new { content = word } } } };
                await response.WriteAsync($"data: {JsonSerializer.Serialize(chunk)}\n\n");
                await response.Body.FlushAsync();
            }

            await response.WriteAsync("data: [DONE]\n\n");
        });
    }

    private static async Task ExecuteAsync(Run run, string message, string sessionKey)
    {
        run.Emit("run.started", new JsonObject { ["session_key"] = sessionKey });
        var text = "";
        try
        {
            var command = s_runCommand.Match(message) is { Success: true } m ? m.Groups["cmd"].Value.Trim() : null;
            if (command is not null)
            {
                run.Status = "waiting_for_approval";
                run.Emit("approval.requested", new JsonObject { ["command"] = command, ["description"] = $"Run shell command: {command}" });
                string choice;
                try
                {
                    choice = await run.Approval.Task.WaitAsync(ApprovalTimeout, run.Stop.Token);
                }
                catch (TimeoutException)
                {
                    choice = "deny";
                }

                run.Status = "running";
                run.Emit("approval.resolved", new JsonObject { ["choice"] = choice });
                if (choice == "deny")
                {
                    text = await StreamAsync(run, $"The command `{command}` was denied, so it did not run.");
                }
                else
                {
                    // Both tool events are emitted back to back and no shell command is executed,
                    // whereas Hermes runs an approved command through its terminal tool.
                    run.Emit("tool.started", new JsonObject { ["tool"] = "terminal", ["args"] = new JsonObject { ["command"] = command } });
                    run.Emit("tool.completed", new JsonObject { ["tool"] = "terminal" });
                    text = await StreamAsync(run, $"Approved ({choice}); ran `{command}`.");
                }
            }
            else
            {
                text = await StreamAsync(run, Reply(message));
            }

            UsageApi.RecordRun(sessionKey, run.Model, message, text);
            run.Status = "completed";
            run.Output = text;
            run.Emit("run.completed", new JsonObject { ["output"] = text });
        }
        catch (OperationCanceledException)
        {
            run.Status = "cancelled";
            run.Output = text;
            run.Emit("run.cancelled", new JsonObject());
        }
        finally
        {
            run.Events.Writer.TryComplete();
        }
    }

    private static async Task<string> StreamAsync(Run run, string reply)
    {
        var text = "";
        foreach (var word in Words(reply))
        {
            await Task.Delay(100, run.Stop.Token);
            text += word;
            run.Emit("message.delta", new JsonObject { ["delta"] = word });
        }

        return text;
    }

    /// <summary>
    /// The reply only echoes the trimmed message and its word count, and StreamAsync sends it a
    /// word every 100 ms, whereas Hermes answers through its configured model.
    /// </summary>
    private static string Reply(string message)
        => $"Hermes heard \"{message.Trim()}\" ({message.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length} words).";

    private static IEnumerable<string> Words(string text)
    {
        var words = text.Split(' ');
        return words.Select((w, i) => i == 0 ? w : " " + w);
    }

    private static IResult Failure(int status, string message, string code)
        => Results.Json(new { error = new { message, code } }, statusCode: status);

    /// <summary>A scalar under a top-level mapping of config.yaml (e.g. model: / default:).</summary>
    private static string? ReadConfigValue(string home, string section, string key)
    {
        var path = Path.Combine(home, "config.yaml");
        if (!File.Exists(path))
        {
            return null;
        }

        var inSection = false;
        foreach (var line in File.ReadLines(path))
        {
            if (line.Length > 0 && !char.IsWhiteSpace(line[0]))
            {
                inSection = line.TrimEnd() == section + ":";
                continue;
            }

            var trimmed = line.Trim();
            if (inSection && trimmed.StartsWith(key + ":", StringComparison.Ordinal))
            {
                return trimmed[(key.Length + 1)..].Trim().Trim('"', '\'');
            }
        }

        return null;
    }

    /// <summary>The names listed under any disabled_toolsets: key of config.yaml (inline or as "- x" lines).</summary>
    private static HashSet<string> ReadDisabledToolsets(string home)
    {
        var disabled = new HashSet<string>(StringComparer.Ordinal);
        var path = Path.Combine(home, "config.yaml");
        if (!File.Exists(path))
        {
            return disabled;
        }

        int? listIndent = null;
        foreach (var line in File.ReadLines(path))
        {
            var trimmed = line.Trim();
            var indent = line.Length - line.TrimStart().Length;
            if (trimmed.StartsWith("disabled_toolsets:", StringComparison.Ordinal))
            {
                var inline = trimmed["disabled_toolsets:".Length..].Trim();
                foreach (var name in inline.Trim('[', ']').Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    disabled.Add(name.Trim('"', '\''));
                }

                listIndent = inline.Length == 0 ? indent : null;
                continue;
            }

            if (listIndent is { } parent && trimmed.StartsWith('-') && indent >= parent)
            {
                disabled.Add(trimmed[1..].Trim().Trim('"', '\''));
            }
            else if (trimmed.Length > 0)
            {
                listIndent = null;
            }
        }

        return disabled;
    }

    private static string? FrontMatter(string file, string key)
        => File.ReadLines(file).Skip(1).TakeWhile(l => l.Trim() != "---")
            .FirstOrDefault(l => l.StartsWith(key + ":", StringComparison.Ordinal))?[(key.Length + 1)..].Trim();
}
