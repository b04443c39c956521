// Stand-in for the Hermes usage analytics NorvaNo's cost collector reads:
//   GET /api/analytics/sessions[?offset=N] (Bearer API_SERVER_KEY) -> {data: [{id, model, input_tokens,
//       output_tokens, cache_read_tokens, cache_write_tokens, reasoning_tokens, estimated_cost_usd}], has_more}
// for the sessions this API server ran, 50 a page. Token counts come from the run text at about 4
// characters a token: a run's input is the session's text so far plus the new message, its output
// the reply. The stand-in knows no prices, so estimated_cost_usd is null.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

static class UsageApi
{
    private const int PageSize = 50;

    private static readonly ConcurrentDictionary<string, Usage> s_usage = new(StringComparer.Ordinal);

    private sealed class Usage
    {
        public required string Model;
        public long Context;
        public long Input;
        public long Output;
    }

    /// <summary>Counts one finished run of <paramref name="sessionId"/>.</summary>
    public static void RecordRun(string sessionId, string model, string message, string reply)
    {
        var usage = s_usage.GetOrAdd(sessionId, _ => new Usage { Model = model });
        lock (usage)
        {
            usage.Model = model;
            usage.Context += message.Length;
            usage.Input += Tokens(usage.Context);
            usage.Output += Tokens(reply.Length);
            usage.Context += reply.Length;
        }
    }

    public static void Map(WebApplication app, string? apiKey)
    {
        app.MapGet("/api/analytics/sessions", (HttpRequest request, int? offset) =>
        {
            if (!string.IsNullOrEmpty(apiKey) && request.Headers.Authorization != "Bearer " + apiKey)
            {
                return Results.Json(new { error = new { message = "Invalid API key" } }, statusCode: 401);
            }

            var all = s_usage.OrderBy(s => s.Key, StringComparer.Ordinal).ToList();
            var data = new JsonArray();
            foreach (var (id, usage) in all.Skip(offset ?? 0).Take(PageSize))
            {
                lock (usage)
                {
                    data.Add(new JsonObject
                    {
                        ["id"] = id,
                        ["model"] = usage.Model,
                        ["input_tokens"] = usage.Input,
                        ["output_tokens"] = usage.Output,
                        ["cache_read_tokens"] = 0,
                        ["cache_write_tokens"] = 0,
                        ["reasoning_tokens"] = 0,
                        ["estimated_cost_usd"] = null,
                    });
                }
            }

            return Results.Text(new JsonObject { ["data"] = data, ["has_more"] = (offset ?? 0) + PageSize < all.Count }.ToJsonString(), "application/json");
        });
    }

    private static long Tokens(long characters) => (characters + 3) / 4;
}
