// Stand-in for the Hermes agent (Nous Research hermes-agent, https://github.com/NousResearch/hermes-agent):
// the `hermes` command NorvaNo runs and the API server its gateway serves.
//   hermes --version        prints this build's version
//   hermes gateway run      serves the API server while API_SERVER_ENABLED is true, on
//                           API_SERVER_HOST:API_SERVER_PORT (loopback only; default 127.0.0.1:8642),
//                           read from the environment, else from $HERMES_HOME/.env; until stopped
//   hermes gateway stop     stops the gateway started from this HERMES_HOME
// HERMES_HOME defaults to ~/.hermes, as Hermes's own does; this stand-in keeps gateway.pid there.
// /health answers {"status":"ok"}; the /v1 routes (RunsApi.cs) need `Authorization: Bearer <API_SERVER_KEY>`.
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Reflection;

var home = Environment.GetEnvironmentVariable("HERMES_HOME") is { Length: > 0 } custom
    ? custom
    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".hermes");
var pidPath = Path.Combine(home, "gateway.pid");
var version = typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "0.0.0";

switch (args)
{
    case ["--version", ..]:
        Console.WriteLine($"Hermes Agent v{version}");
        return 0;
    case ["gateway", "run", ..]:
        return await RunGatewayAsync();
    case ["gateway", "stop", ..]:
        return StopGateway();
    default:
        Console.Error.WriteLine("usage: hermes --version | gateway run | gateway stop");
        return 1;
}

async Task<int> RunGatewayAsync()
{
    var dotEnv = ReadDotEnv(Path.Combine(home, ".env"));
    string? Setting(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value
        ? value
        : dotEnv.GetValueOrDefault(name);

    if (!string.Equals(Setting("API_SERVER_ENABLED"), "true", StringComparison.OrdinalIgnoreCase))
    {
        Console.Error.WriteLine("API server disabled (API_SERVER_ENABLED is not true); nothing to serve.");
        return 1;
    }

    var host = Setting("API_SERVER_HOST") ?? "127.0.0.1";
    if (!IPAddress.TryParse(host, out var address) || !IPAddress.IsLoopback(address))
    {
        Console.Error.WriteLine($"Refusing to bind the API server to non-loopback host '{host}'.");
        return 1;
    }

    var port = int.TryParse(Setting("API_SERVER_PORT"), out var configured) && configured > 0 ? configured : 8642;
    var apiKey = Setting("API_SERVER_KEY");

    var builder = WebApplication.CreateSlimBuilder();
    builder.WebHost.UseUrls($"http://{host}:{port}");
    var app = builder.Build();

    app.MapGet("/health", () => Results.Json(new { status = "ok" }));
    UsageApi.Map(app, apiKey);

    RunsApi.Map(app, apiKey, home);

    Directory.CreateDirectory(home);
    File.WriteAllText(pidPath, Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
    Console.WriteLine($"Hermes gateway {version}: API server on http://{host}:{port}");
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
        Console.WriteLine("Hermes gateway is not running.");
        return 0;
    }

    try
    {
        using var process = Process.GetProcessById(pid);
        process.Kill();
        process.WaitForExit(5000);
        Console.WriteLine($"Hermes gateway stopped (pid {pid}).");
    }
    catch (ArgumentException)
    {
        Console.WriteLine("Hermes gateway is not running.");
    }

    File.Delete(pidPath);
    return 0;
}

static Dictionary<string, string> ReadDotEnv(string path)
{
    var values = new Dictionary<string, string>(StringComparer.Ordinal);
    if (!File.Exists(path))
    {
        return values;
    }

    foreach (var line in File.ReadAllLines(path))
    {
        var trimmed = line.Trim();
        var eq = trimmed.IndexOf('=');
        if (trimmed.Length == 0 || trimmed[0] == '#' || eq <= 0)
        {
            continue;
        }

        values[trimmed[..eq].Trim()] = trimmed[(eq + 1)..].Trim().Trim('"');
    }

    return values;
}
