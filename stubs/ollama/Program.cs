// Stand-in for the Ollama model server (https://ollama.com): the `ollama serve` command and the
// HTTP API NorvaNo calls on it — GET /api/version, GET /api/tags and the streamed POST /api/pull.
// It binds 127.0.0.1 only, on the port of OLLAMA_HOST (default 11434), and keeps the pulled-model
// list as JSON in OLLAMA_MODELS (default ~/.ollama/models). A pull downloads nothing: it records
// the model, with a size computed from its name, and streams Ollama's progress lines.
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

if (args is not ["serve", ..])
{
    Console.Error.WriteLine("usage: ollama serve   (this stand-in implements only the server)");
    return 1;
}

var port = ParsePort(Environment.GetEnvironmentVariable("OLLAMA_HOST"));
var modelsDir = Environment.GetEnvironmentVariable("OLLAMA_MODELS") is { Length: > 0 } dir
    ? dir
    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ollama", "models");
Directory.CreateDirectory(modelsDir);
var storePath = Path.Combine(modelsDir, "models.json");
var storeLock = new object();
var version = typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "0.0.0";

var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();

app.MapGet("/api/version", () => Results.Json(new { version }));

app.MapGet("/api/tags", () =>
{
    lock (storeLock)
    {
        return Results.Text(new JsonObject { ["models"] = ReadModels() }.ToJsonString(), "application/json");
    }
});

app.MapPost("/api/pull", async (HttpContext context) =>
{
    JsonObject? body;
    try
    {
        body = await JsonNode.ParseAsync(context.Request.Body) as JsonObject;
    }
    catch (JsonException)
    {
        body = null;
    }

    var requested = body?["model"]?.GetValue<string>()?.Trim();
    if (string.IsNullOrEmpty(requested) || !Regex.IsMatch(requested, @"^[A-Za-z0-9][A-Za-z0-9._\-/]*(:[A-Za-z0-9][A-Za-z0-9._\-]*)?$"))
    {
        return Results.Json(new { error = "invalid model name" }, statusCode: 400);
    }

    var name = requested.Contains(':') ? requested : requested + ":latest";
    var digest = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(name)));
    var size = SizeFor(name, digest);

    context.Response.ContentType = "application/x-ndjson";
    async Task Line(object payload)
    {
        await context.Response.WriteAsync(JsonSerializer.Serialize(payload) + "\n");
        await context.Response.Body.FlushAsync();
    }

    await Line(new { status = "pulling manifest" });
    for (var step = 0; step <= 4; step++)
    {
        await Line(new { status = $"pulling {digest[..12]}", digest = "sha256:" + digest, total = size, completed = size * step / 4 });
        // At about 1 GB/s: a quarter of the model's size a step.
        await Task.Delay(TimeSpan.FromMilliseconds(size / 4 / 1_000_000.0));
    }

    await Line(new { status = "verifying sha256 digest" });
    await Line(new { status = "writing manifest" });
    lock (storeLock)
    {
        var models = ReadModels();
        foreach (var existing in models.Where(m => m?["name"]?.GetValue<string>() == name).ToList())
        {
            models.Remove(existing);
        }

        models.Add(new JsonObject
        {
            ["name"] = name,
            ["modified_at"] = DateTimeOffset.UtcNow.ToString("O"),
            ["size"] = size,
        });
        File.WriteAllText(storePath, models.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    await Line(new { status = "success" });
    return Results.Empty;
});

app.Run();
return 0;

JsonArray ReadModels() =>
    File.Exists(storePath) && JsonNode.Parse(File.ReadAllText(storePath)) is JsonArray list ? list : new JsonArray();

// Port of OLLAMA_HOST ("host:port", "http://host:port", ":port" or a bare host); the host part is
// ignored because the stand-in only binds loopback.
static int ParsePort(string? host)
{
    if (string.IsNullOrWhiteSpace(host)) return 11434;
    var text = host.Contains("://", StringComparison.Ordinal) ? host[(host.IndexOf("://", StringComparison.Ordinal) + 3)..] : host;
    var colon = text.LastIndexOf(':');
    return colon >= 0 && int.TryParse(text[(colon + 1)..].TrimEnd('/'), out var port) ? port : 11434;
}

// "8b" or "0.5b" in the tag, as Ollama names parameter counts.
static string? ParameterTag(string name) =>
    Regex.Match(name, @":(?:.*?[-_])?(\d+(?:\.\d+)?[bBmM])\b") is { Success: true } m ? m.Groups[1].Value.ToUpperInvariant() : null;

// About 0.6 bytes a parameter (4-bit quantization) when the tag names the parameter count, else a
// size between 100 MB and 1.1 GB taken from the digest.
static long SizeFor(string name, string digest)
{
    if (ParameterTag(name) is { } tag && double.TryParse(tag[..^1], System.Globalization.CultureInfo.InvariantCulture, out var count))
    {
        return (long)(count * (tag.EndsWith('B') ? 1e9 : 1e6) * 0.6);
    }

    return 100_000_000 + Convert.ToInt64(digest[..8], 16) % 1_000_000_000;
}
