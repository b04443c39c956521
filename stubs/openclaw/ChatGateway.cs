// Stand-in for the OpenClaw gateway's WebSocket protocol (protocol 4) as NorvaNo's chat uses it:
//   connect                      -> hello-ok {protocol, features, auth {role, scopes}, policy {maxPayload, tickIntervalMs}};
//                                   a plain-string gateway.auth.token in openclaw.json must match auth.token
//                                   (a SecretRef token is not resolved here: any non-empty token passes)
//   sessions.resolve {key}       -> {key: "agent:main:<key>"}
//   sessions.messages.subscribe  -> {subscribed: true}
//   chat.send {sessionKey, message, idempotencyKey, thinking, fastMode}
//                                -> ack {runId, status: "started"}, then "chat" events: a delta per word of a reply built
//                                   from the message, then final (the whole reply)
//   chat.abort {sessionKey, runId} -> stops the run; a "chat" event with state "aborted" carries the partial reply
//   chat.history {sessionKey, limit} -> {messages: [{role, content: [{type: "text", text}], timestamp}]}
//   sessions.patch {key, model}  -> the session's model; a model openclaw.json does not list is refused
//   models.list                  -> the models openclaw.json lists (agents.defaults.model(s), models.providers.*.models)
//   tools.catalog {sessionKey}   -> OpenClaw's core tools, those in tools.deny marked removed_by_policy
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

static class ChatGateway
{
    private const long MaxPayload = 25L * 1024 * 1024;
    private const int TickIntervalMs = 30_000;

    // The core tools OpenClaw offers an agent, by group (its own catalogue).
    private static readonly (string Group, string[] Tools)[] s_coreTools =
    [
        ("fs", ["read", "write", "edit", "apply_patch"]),
        ("runtime", ["exec", "process"]),
        ("web", ["web_search", "web_fetch"]),
        ("sessions", ["sessions_list", "sessions_history", "sessions_send"]),
    ];

    private static readonly ConcurrentDictionary<string, Session> s_sessions = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, Run> s_runs = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, string> s_idempotency = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<Client, bool> s_clients = new();

    private sealed class Session(string key)
    {
        public string Key { get; } = key;
        public string? Model { get; set; }
        public List<JsonObject> Messages { get; } = new();
    }

    private sealed class Run(string id, string sessionKey)
    {
        public string Id { get; } = id;
        public string SessionKey { get; } = sessionKey;
        public CancellationTokenSource Cancel { get; } = new();
        public string Text { get; set; } = "";
    }

    private sealed class Client(WebSocket socket)
    {
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        public WebSocket Socket { get; } = socket;

        public async Task SendAsync(JsonObject frame)
        {
            var bytes = Encoding.UTF8.GetBytes(frame.ToJsonString());
            await _sendLock.WaitAsync();
            try
            {
                if (Socket.State == WebSocketState.Open)
                {
                    await Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
                }
            }
            catch (WebSocketException)
            {
            }
            finally
            {
                _sendLock.Release();
            }
        }
    }

    /// <summary>Serves one WebSocket until the client closes it.</summary>
    public static async Task ServeAsync(WebSocket socket, string configPath, string version, CancellationToken ct)
    {
        var client = new Client(socket);
        var connected = false;
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var text = await ReceiveAsync(socket, ct);
                if (text is null)
                {
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    break;
                }

                if (JsonNode.Parse(text) is not JsonObject frame || (string?)frame["type"] != "req")
                {
                    continue;
                }

                var id = (string?)frame["id"] ?? "";
                var method = (string?)frame["method"] ?? "";
                var parameters = frame["params"] as JsonObject ?? new JsonObject();
                if (method == "connect")
                {
                    var refusal = CheckToken(configPath, (string?)parameters["auth"]?["token"]);
                    if (refusal is not null)
                    {
                        await client.SendAsync(Error(id, "UNAUTHORIZED", refusal));
                        await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, refusal, CancellationToken.None);
                        break;
                    }

                    connected = true;
                    s_clients[client] = true;
                    await client.SendAsync(Ok(id, new JsonObject
                    {
                        ["type"] = "hello-ok",
                        ["protocol"] = 4,
                        ["server"] = new JsonObject { ["version"] = version },
                        ["features"] = new JsonObject
                        {
                            ["methods"] = new JsonArray("chat.send", "chat.abort", "chat.history", "sessions.resolve",
                                "sessions.messages.subscribe", "sessions.patch", "models.list", "tools.catalog"),
                            ["events"] = new JsonArray("chat", "agent", "tick"),
                        },
                        ["auth"] = new JsonObject { ["role"] = (string?)parameters["role"] ?? "operator", ["scopes"] = parameters["scopes"]?.DeepClone() ?? new JsonArray() },
                        ["policy"] = new JsonObject { ["maxPayload"] = MaxPayload, ["tickIntervalMs"] = TickIntervalMs },
                    }));
                    continue;
                }

                if (!connected)
                {
                    await client.SendAsync(Error(id, "NOT_CONNECTED", "send connect first"));
                    continue;
                }

                await client.SendAsync(Handle(id, method, parameters, configPath, version));
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or JsonException)
        {
        }
        finally
        {
            s_clients.TryRemove(client, out _);
        }
    }

    private static JsonObject Handle(string id, string method, JsonObject p, string configPath, string version)
    {
        switch (method)
        {
            case "sessions.resolve":
            {
                var key = Canonical((string?)p["key"] ?? "main");
                s_sessions.GetOrAdd(key, k => new Session(k));
                return Ok(id, new JsonObject { ["ok"] = true, ["key"] = key });
            }
            case "sessions.messages.subscribe":
                return Ok(id, new JsonObject { ["subscribed"] = true, ["key"] = (string?)p["key"] });
            case "chat.send":
                return Send(id, p, configPath);
            case "chat.abort":
            {
                var sessionKey = (string?)p["sessionKey"];
                var aborted = s_runs.Values.Where(r => r.SessionKey == sessionKey && ((string?)p["runId"] is null || r.Id == (string?)p["runId"])).ToList();
                aborted.ForEach(r => r.Cancel.Cancel());
                return Ok(id, new JsonObject { ["ok"] = true, ["aborted"] = aborted.Count > 0, ["runIds"] = new JsonArray(aborted.Select(r => (JsonNode?)r.Id).ToArray()) });
            }
            case "chat.history":
            {
                var key = (string?)p["sessionKey"] ?? "";
                var limit = (int?)p["limit"] ?? 200;
                var messages = s_sessions.TryGetValue(key, out var session)
                    ? session.Messages.TakeLast(limit).Select(m => (JsonNode?)m.DeepClone()).ToArray()
                    : [];
                return Ok(id, new JsonObject { ["sessionKey"] = key, ["messages"] = new JsonArray(messages) });
            }
            case "sessions.patch":
            {
                var key = (string?)p["key"] ?? "";
                var model = (string?)p["model"];
                if (model is not null && !ListModels(configPath).Any(m => (string?)m!["id"] == model || $"{m!["provider"]}/{m["id"]}" == model))
                {
                    return Error(id, "INVALID_REQUEST", $"model not allowed: {model}");
                }

                var session = s_sessions.GetOrAdd(key, k => new Session(k));
                session.Model = model;
                var slash = model?.IndexOf('/') ?? -1;
                return Ok(id, new JsonObject
                {
                    ["ok"] = true,
                    ["key"] = key,
                    ["entry"] = new JsonObject { ["model"] = slash > 0 ? model![(slash + 1)..] : model, ["modelProvider"] = slash > 0 ? model![..slash] : null },
                });
            }
            case "models.list":
                return Ok(id, new JsonObject { ["models"] = new JsonArray(ListModels(configPath).ToArray()) });
            case "tools.catalog":
            {
                var deny = ReadConfig(configPath)?["tools"]?["deny"] as JsonArray;
                var denied = deny?.Select(d => (string?)d).ToHashSet(StringComparer.Ordinal) ?? [];
                var groups = s_coreTools.Select(g => (JsonNode?)new JsonObject
                {
                    ["id"] = g.Group,
                    ["label"] = g.Group,
                    ["source"] = "core",
                    ["tools"] = new JsonArray(g.Tools.Select(t => (JsonNode?)new JsonObject
                    {
                        ["id"] = t,
                        ["label"] = t,
                        ["source"] = "core",
                        ["status"] = denied.Contains(t) || denied.Contains("group:" + g.Group) ? "removed_by_policy" : "available",
                    }).ToArray()),
                }).ToArray();
                return Ok(id, new JsonObject { ["profile"] = (string?)ReadConfig(configPath)?["tools"]?["profile"], ["groups"] = new JsonArray(groups) });
            }
            default:
                // Usage (UsageMethods.cs) and control-plane (ControlPlaneMethods.cs) methods.
                return UsageMethods.TryHandle(method, configPath, out var usage) ? Ok(id, usage!)
                    : ControlPlaneMethods.TryHandle(method, configPath, version, out var controlPlane) ? Ok(id, controlPlane!)
                    : Error(id, "INVALID_REQUEST", $"unknown method: {method}");
        }
    }

    private static JsonObject Send(string id, JsonObject p, string configPath)
    {
        var sessionKey = (string?)p["sessionKey"] ?? "";
        var idempotencyKey = (string?)p["idempotencyKey"];
        if (idempotencyKey is not null && s_idempotency.TryGetValue(idempotencyKey, out var existing))
        {
            return Ok(id, new JsonObject { ["runId"] = existing, ["status"] = "in_flight" });
        }

        var message = (string?)p["message"] ?? "";
        var session = s_sessions.GetOrAdd(sessionKey, k => new Session(k));
        var run = new Run(Guid.NewGuid().ToString("N"), sessionKey);
        s_runs[run.Id] = run;
        if (idempotencyKey is not null)
        {
            s_idempotency[idempotencyKey] = run.Id;
        }

        lock (session.Messages)
        {
            session.Messages.Add(TranscriptMessage("user", message));
        }

        // The reply restates the message and the options sent with it; OpenClaw itself answers by
        // running an agent against a model. StreamReplyAsync then sends this text word by word.
        var reply = new StringBuilder($"You said \"{message}\" ({CountWords(message)} words)");
        if ((string?)p["thinking"] is { Length: > 0 } thinking)
        {
            reply.Append($", thinking {thinking}");
        }

        if (p["fastMode"] is JsonValue fast)
        {
            reply.Append($", fast mode {fast.ToJsonString()}");
        }

        if (session.Model is not null)
        {
            reply.Append($", model {session.Model}");
        }

        if (p["attachments"] is JsonArray { Count: > 0 } attachments)
        {
            reply.Append($", {attachments.Count} attachment(s)");
        }

        reply.Append('.');
        _ = Task.Run(() => StreamReplyAsync(run, session, message, reply.ToString()));
        return Ok(id, new JsonObject { ["runId"] = run.Id, ["status"] = "started" });
    }

    /// <summary>A delta per word (100 ms apart), then final; an abort ends it with "aborted".</summary>
    private static async Task StreamReplyAsync(Run run, Session session, string message, string reply)
    {
        var seq = 0;
        var state = "final";
        foreach (var word in reply.Split(' '))
        {
            try
            {
                await Task.Delay(100, run.Cancel.Token);
            }
            catch (OperationCanceledException)
            {
                state = "aborted";
                break;
            }

            var delta = (run.Text.Length == 0 ? "" : " ") + word;
            run.Text += delta;
            await BroadcastAsync(ChatEvent(run, ++seq, "delta", delta));
        }

        lock (session.Messages)
        {
            session.Messages.Add(TranscriptMessage("assistant", run.Text));
        }

        UsageMethods.RecordTurn(run.SessionKey, session.Model, message, run.Text);
        await BroadcastAsync(ChatEvent(run, ++seq, state, null));
        s_runs.TryRemove(run.Id, out _);
    }

    private static JsonObject ChatEvent(Run run, int seq, string state, string? delta)
    {
        var payload = new JsonObject
        {
            ["runId"] = run.Id,
            ["sessionKey"] = run.SessionKey,
            ["seq"] = seq,
            ["state"] = state,
            ["message"] = TranscriptMessage("assistant", run.Text),
        };
        if (delta is not null)
        {
            payload["delta"] = delta;
        }

        return new JsonObject { ["type"] = "event", ["event"] = "chat", ["payload"] = payload };
    }

    private static async Task BroadcastAsync(JsonObject frame)
    {
        foreach (var client in s_clients.Keys)
        {
            await client.SendAsync((JsonObject)frame.DeepClone());
        }
    }

    private static JsonObject TranscriptMessage(string role, string text) => new()
    {
        ["role"] = role,
        ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
        ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
    };

    /// <summary>The models openclaw.json names, as {id, name, provider, contextWindow}.</summary>
    private static List<JsonNode?> ListModels(string configPath)
    {
        var config = ReadConfig(configPath);
        var models = new List<JsonNode?>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        void Add(string? qualified, string? name = null, long? contextWindow = null)
        {
            if (string.IsNullOrWhiteSpace(qualified) || !seen.Add(qualified))
            {
                return;
            }

            var slash = qualified.IndexOf('/');
            models.Add(new JsonObject
            {
                ["id"] = slash > 0 ? qualified[(slash + 1)..] : qualified,
                ["name"] = name ?? qualified,
                ["provider"] = slash > 0 ? qualified[..slash] : "",
                ["contextWindow"] = contextWindow,
            });
        }

        var defaults = config?["agents"]?["defaults"];
        Add(defaults?["model"] is JsonValue primaryValue ? (string?)primaryValue : (string?)defaults?["model"]?["primary"]);
        if (defaults?["models"] is JsonObject named)
        {
            foreach (var (qualified, entry) in named)
            {
                Add(qualified, (string?)entry?["alias"]);
            }
        }

        if (config?["models"]?["providers"] is JsonObject providers)
        {
            foreach (var (provider, entry) in providers)
            {
                foreach (var model in entry?["models"] as JsonArray ?? [])
                {
                    Add($"{provider}/{(string?)model?["id"]}", (string?)model?["name"], (long?)model?["contextWindow"]);
                }
            }
        }

        return models;
    }

    private static string? CheckToken(string configPath, string? token)
    {
        var configured = ReadConfig(configPath)?["gateway"]?["auth"]?["token"];
        if (configured is JsonValue plain && (string?)plain is { Length: > 0 } expected)
        {
            return token == expected ? null : "gateway token mismatch";
        }

        return configured is JsonObject && string.IsNullOrEmpty(token) ? "gateway token missing" : null;
    }

    private static string Canonical(string key) => key.StartsWith("agent:", StringComparison.Ordinal) ? key : "agent:main:" + key;

    private static int CountWords(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

    private static JsonObject Ok(string id, JsonNode payload) => new() { ["type"] = "res", ["id"] = id, ["ok"] = true, ["payload"] = payload };

    private static JsonObject Error(string id, string code, string message)
        => new() { ["type"] = "res", ["id"] = id, ["ok"] = false, ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };

    private static JsonObject? ReadConfig(string configPath)
    {
        try
        {
            return File.Exists(configPath) ? JsonNode.Parse(File.ReadAllText(configPath)) as JsonObject : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static async Task<string?> ReceiveAsync(WebSocket socket, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var received = await socket.ReceiveAsync(buffer, ct);
            if (received.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }

            message.Write(buffer, 0, received.Count);
            if (received.EndOfMessage)
            {
                return Encoding.UTF8.GetString(message.ToArray());
            }
        }
    }
}
