// Stand-in for the AgentMail HTTP API (https://api.agentmail.to/v0): the two routes that
// NorvaNo.Integrations.AgentMailBridge.AgentMailClient calls, GET /v0/messages[?inbox=&limit=] and
// GET /v0/messages/{id}, and GET /v0/inboxes[?limit=] (the inboxes the messages name), which
// Bootstrap.Core's IntegrationInstaller probes the key with; answered from the messages in a JSON
// file, behind a Bearer key.
//
//   AgentMailStub --port <port> --messages <messages.json> [--key <key>]   (key also from AGENTMAIL_API_KEY)
//
// The file holds {"messages": [...]}, message objects each with at least "message_id"; "inbox_id" and
// "timestamp" are used for filtering and ordering. Lists leave out the bodies ("text", "html").
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var port = builder.Configuration["port"] ?? throw new ArgumentException("--port <port> is required");
var key = builder.Configuration["key"] ?? Environment.GetEnvironmentVariable("AGENTMAIL_API_KEY")
    ?? throw new ArgumentException("--key <key> or AGENTMAIL_API_KEY is required");
var file = builder.Configuration["messages"] ?? throw new ArgumentException("--messages <file.json> is required");
var messages = JsonNode.Parse(File.ReadAllText(file))!["messages"]!.AsArray()
    .Select(m => m!.AsObject())
    .OrderByDescending(m => (string?)m["timestamp"], StringComparer.Ordinal)
    .ToList();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");

var app = builder.Build();

app.Use(async (ctx, next) =>
{
    if (ctx.Request.Headers.Authorization.ToString() != "Bearer " + key)
    {
        await Results.Json(Error("UnauthorizedError", "Invalid or missing API key"), statusCode: 401)
            .ExecuteAsync(ctx);
        return;
    }
    await next(ctx);
});

app.MapGet("/v0/messages", (string? inbox, int? limit) =>
{
    var selected = messages
        .Where(m => string.IsNullOrEmpty(inbox) || (string?)m["inbox_id"] == inbox)
        .ToList();
    var page = selected.Take(limit is > 0 ? limit.Value : selected.Count).Select(m =>
    {
        var item = m.DeepClone().AsObject();
        item.Remove("text");
        item.Remove("html");
        return item;
    }).ToArray<JsonNode?>();
    return Results.Json(new JsonObject
    {
        ["count"] = page.Length,
        ["limit"] = limit,
        ["messages"] = new JsonArray(page),
    });
});

app.MapGet("/v0/inboxes", (int? limit) =>
{
    var inboxes = messages.Select(m => (string?)m["inbox_id"]).OfType<string>().Distinct().ToList();
    var page = inboxes.Take(limit is > 0 ? limit.Value : inboxes.Count)
        .Select(id => (JsonNode?)new JsonObject { ["inbox_id"] = id }).ToArray();
    return Results.Json(new JsonObject
    {
        ["count"] = page.Length,
        ["limit"] = limit,
        ["inboxes"] = new JsonArray(page),
    });
});

app.MapGet("/v0/messages/{id}", (string id) =>
    messages.FirstOrDefault(m => (string?)m["message_id"] == id) is { } message
        ? Results.Json(message)
        : Results.Json(Error("NotFoundError", $"Message {id} not found"), statusCode: 404));

app.Run();

static JsonObject Error(string name, string message) => new() { ["name"] = name, ["message"] = message };
