// Stand-in for the OpenClaw gateway's usage methods, as NorvaNo's cost collector calls them:
//   sessions.usage {mode, limit} -> {sessions: [{key, modelProvider, model, inputTokens, outputTokens,
//                                   cacheRead, cacheWrite}]} for the chats this gateway ran
//   usage.cost                   -> {totals: {missingCostEntries}}: the stand-in knows no prices, so
//                                   every session with usage is an entry without a cost
// Token counts come from the chat text at about 4 characters a token: a turn's input is the whole
// transcript sent so far plus the new message, its output the reply. A session's model is the one
// sessions.patch set, else openclaw.json's agents.defaults.model(.primary).
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

static class UsageMethods
{
    private static readonly ConcurrentDictionary<string, Usage> s_usage = new(StringComparer.Ordinal);

    private sealed class Usage
    {
        public string? Model;
        public long Context;
        public long Input;
        public long Output;
    }

    /// <summary>Counts one finished chat turn of <paramref name="sessionKey"/>.</summary>
    public static void RecordTurn(string sessionKey, string? model, string message, string reply)
    {
        var usage = s_usage.GetOrAdd(sessionKey, _ => new Usage());
        lock (usage)
        {
            usage.Model = model ?? usage.Model;
            usage.Context += message.Length;
            usage.Input += Tokens(usage.Context);
            usage.Output += Tokens(reply.Length);
            usage.Context += reply.Length;
        }
    }

    /// <summary>The payload of a usage method; false for other methods.</summary>
    public static bool TryHandle(string method, string configPath, out JsonNode? payload)
    {
        payload = method switch
        {
            "sessions.usage" => new JsonObject { ["sessions"] = Sessions(DefaultModel(configPath)) },
            "usage.cost" => new JsonObject { ["totals"] = new JsonObject { ["missingCostEntries"] = s_usage.Count } },
            _ => null,
        };
        return payload is not null;
    }

    private static JsonArray Sessions(string? defaultModel)
    {
        var sessions = new JsonArray();
        foreach (var (key, usage) in s_usage)
        {
            lock (usage)
            {
                var model = usage.Model ?? defaultModel ?? "unknown";
                var slash = model.IndexOf('/');
                sessions.Add(new JsonObject
                {
                    ["key"] = key,
                    ["modelProvider"] = slash > 0 ? model[..slash] : null,
                    ["model"] = slash > 0 ? model[(slash + 1)..] : model,
                    ["inputTokens"] = usage.Input,
                    ["outputTokens"] = usage.Output,
                    ["cacheRead"] = 0,
                    ["cacheWrite"] = 0,
                });
            }
        }

        return sessions;
    }

    private static string? DefaultModel(string configPath)
    {
        var model = File.Exists(configPath) ? JsonNode.Parse(File.ReadAllText(configPath))?["agents"]?["defaults"]?["model"] : null;
        return model is JsonValue single ? single.GetValue<string>() : (string?)model?["primary"];
    }

    private static long Tokens(long characters) => (characters + 3) / 4;
}
