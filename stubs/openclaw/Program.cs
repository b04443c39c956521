// Stand-in for the OpenClaw agent gateway (https://openclaw.ai, npm package `openclaw`): the
// `openclaw` command NorvaNo runs and the gateway it starts.
//   openclaw --version              prints this build's version
//   openclaw gateway run [...]      serves /health and a WebSocket on 127.0.0.1 at the port of
//                                   openclaw.json's gateway.port (default 18789), until stopped;
//                                   the WebSocket's methods are in ChatGateway.cs
//   openclaw gateway stop           stops the gateway started from this OPENCLAW_STATE_DIR
//   openclaw config get <path>      prints the value at a dotted path of openclaw.json
// State lives in OPENCLAW_STATE_DIR (default ~/.openclaw), as OpenClaw's does: openclaw.json and,
// for this stand-in, gateway.pid.
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text.Json.Nodes;

var stateDir = Environment.GetEnvironmentVariable("OPENCLAW_STATE_DIR") is { Length: > 0 } custom
    ? custom
    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".openclaw");
var configPath = Path.Combine(stateDir, "openclaw.json");
var pidPath = Path.Combine(stateDir, "gateway.pid");
var version = typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "0.0.0";

switch (args)
{
    case ["--version", ..] or ["-V", ..]:
        Console.WriteLine($"OpenClaw {version}");
        return 0;
    case ["gateway", "run", ..]:
        return await RunGatewayAsync();
    case ["gateway", "stop", ..]:
        return StopGateway();
    case ["config", "get", var dotted]:
        return ConfigGet(dotted);
    default:
        Console.Error.WriteLine("usage: openclaw --version | gateway run [--allow-unconfigured] | gateway stop | config get <path>");
        return 1;
}

async Task<int> RunGatewayAsync()
{
    var config = ReadConfig();
    var port = config?["gateway"]?["port"]?.GetValue<int>() ?? 18789;

    var builder = WebApplication.CreateSlimBuilder();
    builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
    var app = builder.Build();
    app.UseWebSockets();

    app.MapGet("/health", () => Results.Json(new { ok = true, version }));

    // The WebSocket speaks the gateway protocol (ChatGateway.cs) until the client closes it.
    app.Map("/", async context =>
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            await context.Response.WriteAsync($"OpenClaw gateway {version}");
            return;
        }

        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        await ChatGateway.ServeAsync(socket, configPath, version, context.RequestAborted);
    });

    Directory.CreateDirectory(stateDir);
    File.WriteAllText(pidPath, Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
    try
    {
        await app.RunAsync();
    }
    finally
    {
        if (File.Exists(pidPath) && File.ReadAllText(pidPath).Trim() == Environment.ProcessId.ToString(CultureInfo.InvariantCulture))
        {
            File.Delete(pidPath);
        }
    }

    return 0;
}

int StopGateway()
{
    if (!File.Exists(pidPath) || !int.TryParse(File.ReadAllText(pidPath).Trim(), out var pid))
    {
        Console.WriteLine("Gateway is not running.");
        return 0;
    }

    try
    {
        using var process = Process.GetProcessById(pid);
        process.Kill();
        process.WaitForExit(5000);
        Console.WriteLine($"Gateway stopped (pid {pid}).");
    }
    catch (ArgumentException)
    {
        Console.WriteLine("Gateway is not running.");
    }

    File.Delete(pidPath);
    return 0;
}

int ConfigGet(string dotted)
{
    JsonNode? node = ReadConfig();
    foreach (var part in dotted.Split('.'))
    {
        node = node is JsonObject obj && obj.TryGetPropertyValue(part, out var child) ? child : null;
        if (node is null)
        {
            Console.Error.WriteLine($"Config path not found: {dotted}");
            return 1;
        }
    }

    Console.WriteLine(node is JsonValue value && value.TryGetValue<string>(out var text) ? text : node.ToJsonString(new() { WriteIndented = true }));
    return 0;
}

JsonObject? ReadConfig()
{
    try
    {
        return File.Exists(configPath) ? JsonNode.Parse(File.ReadAllText(configPath)) as JsonObject : null;
    }
    catch (System.Text.Json.JsonException)
    {
        return null;
    }
}
