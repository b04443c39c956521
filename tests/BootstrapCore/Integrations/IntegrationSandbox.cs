/*
 * Builds a throwaway environment under a temp Root. It creates data and home folders, an empty
 * openclaw.json and a minimal Hermes config.yaml. It points HOME and NORVANO_DATA_DIR there and
 * sets static overrides for the config path, the CLI resolver, the bridge install hint and the
 * proxy path. StartAgentMailAsync launches AgentMailStub on a free loopback port and publishes its
 * URL once it answers. Dispose stops that process, clears the overrides, resets the catalog cache,
 * restores each saved variable and deletes Root. Because all of this is process-wide, two live
 * sandboxes would overwrite each other's settings.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Bootstrap.Core.Integrations;

namespace NorvaNo.Tests.BootstrapCore.Integrations;

/// <summary>
/// A temporary HOME and data folder with an empty openclaw.json, the install tree pointed at
/// artifacts/install (the real SecretStore and AgentMail bridge), and optionally the AgentMail
/// stand-in (stubs/agentmail) that AGENTMAIL_API_BASE points at. Restores everything on dispose.
/// </summary>
internal sealed class IntegrationSandbox : IDisposable
{
    public const string ApiKey = "am-test-key-0123";
    public const string ProxyExe = "/opt/norvano/mcp-proxy/NorvaNo.McpProxy";

    /// <summary>
    /// Field initializers run before the constructor body, so each variable is captured before the
    /// sandbox changes it. Unset variables are captured as null, and Dispose unsets them again.
    /// </summary>
    private static readonly string[] s_variables = ["HOME", "NORVANO_DATA_DIR", "NORVANO_SECRETSTORE_KEY", "AGENTMAIL_API_BASE", "HERMES_HOME", "PATH"];
    private readonly Dictionary<string, string?> _previous = s_variables.ToDictionary(v => v, System.Environment.GetEnvironmentVariable);
    private Process? _stub;

    public static string RepoRoot { get; } = TestPaths.RepositoryRoot();
    public static string InstallRoot => Path.Combine(RepoRoot, "artifacts", "install");
    public static string SecretStoreExe => Path.Combine(InstallRoot, "secretstore", "NorvaNo.SecretStore");

    /// <summary>
    /// Each instance gets its own uniquely named temp folder, which is created immediately.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("norvano-integrations-").FullName;
    public string DataDir => Path.Combine(Root, "data");
    public string Home => Path.Combine(Root, "home");
    public string OpenClawConfig => Path.Combine(Home, ".openclaw", "openclaw.json");
    public string HermesConfig => Path.Combine(Home, ".hermes", "config.yaml");

    public IntegrationSandbox()
    {
        Directory.CreateDirectory(DataDir);
        Directory.CreateDirectory(Path.GetDirectoryName(OpenClawConfig)!);
        Directory.CreateDirectory(Path.GetDirectoryName(HermesConfig)!);
        File.WriteAllText(OpenClawConfig, "{}");
        File.WriteAllText(HermesConfig, "model:\n  default: local/test\n");
        System.Environment.SetEnvironmentVariable("HOME", Home);
        // HERMES_HOME and NORVANO_SECRETSTORE_KEY are cleared so that values inherited from the
        // host do not reach the code under test.
        System.Environment.SetEnvironmentVariable("HERMES_HOME", null);
        System.Environment.SetEnvironmentVariable("NORVANO_DATA_DIR", DataDir);
        System.Environment.SetEnvironmentVariable("NORVANO_SECRETSTORE_KEY", null);
        OpenClawConfigManager.ConfigPathOverride = OpenClawConfig;
        // The resolver returns null for every query, so no OpenClaw executable is resolved.
        OpenClawCli.ResolveExeOverride = _ => null;
        OpenClawMcpBridgeConfig.InstallDirectoryHint = InstallRoot;
        IntegrationInstaller.McpProxyExeOverride = () => ProxyExe;
        IntegrationCatalog.ResetCache();
    }

    /// <summary>Starts the AgentMail stand-in with one inbox and points AGENTMAIL_API_BASE at it.</summary>
    public async Task StartAgentMailAsync()
    {
        var messages = Path.Combine(Root, "messages.json");
        await File.WriteAllTextAsync(messages, """
            {"messages": [{"inbox_id": "ops@agentmail.to", "message_id": "m1", "timestamp": "2026-01-01T08:00:00Z", "subject": "hi"}]}
            """);
        // Binding port 0 lets the OS choose a free port, which is read and released for
        // AgentMailStub to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var psi = new ProcessStartInfo(Path.Combine(RepoRoot, "artifacts", "stubs", "agentmail", "AgentMailStub"))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Root,
        };
        foreach (var arg in new[] { "--port", port.ToString(), "--key", ApiKey, "--messages", messages })
            psi.ArgumentList.Add(arg);
        _stub = Process.Start(psi)!;
        // Empty handlers plus BeginOutputReadLine and BeginErrorReadLine drain both redirected
        // pipes so the child never blocks on a full buffer.
        _stub.OutputDataReceived += (_, _) => { };
        _stub.ErrorDataReceived += (_, _) => { };
        _stub.BeginOutputReadLine();
        _stub.BeginErrorReadLine();

        var apiBase = $"http://127.0.0.1:{port}/v0";
        using var http = new HttpClient();
        // Polls /inboxes until the server accepts a connection. The first 100
        // HttpRequestExceptions are each followed by a 200 ms pause, about 20 seconds in total,
        // and the 101st propagates. Any HTTP response, even an error status, ends the loop.
        for (var i = 0; ; i++)
        {
            try
            {
                await http.GetAsync(apiBase + "/inboxes");
                break;
            }
            catch (HttpRequestException) when (i < 100)
            {
                await Task.Delay(200);
            }
        }
        // The variable is set only after the server answers, so installers read a base URL that is
        // already live.
        System.Environment.SetEnvironmentVariable("AGENTMAIL_API_BASE", apiBase);
    }

    /// <summary>A value in the SecretStore, read through the installer's own call ("" when absent).</summary>
    public static string SecretStoreGet(string id)
    {
        // Blocks on the installer's async read because callers are synchronous. A failed read
        // fails the test and shows the output as the message.
        var (ok, value) = IntegrationInstaller.RunSecretStoreGetAsync(SecretStoreExe, id).GetAwaiter().GetResult();
        Assert.True(ok, value);
        return value;
    }

    public void Dispose()
    {
        // The process tree is killed only if still running, and WaitForExit makes sure it has
        // ended before Root is deleted.
        if (_stub is { HasExited: false })
        {
            _stub.Kill(entireProcessTree: true);
            _stub.WaitForExit();
        }
        _stub?.Dispose();
        IntegrationInstaller.McpProxyExeOverride = null;
        OpenClawMcpBridgeConfig.InstallDirectoryHint = null;
        OpenClawConfigManager.ConfigPathOverride = null;
        OpenClawCli.ResolveExeOverride = null;
        IntegrationCatalog.ResetCache();
        foreach (var (name, value) in _previous)
            System.Environment.SetEnvironmentVariable(name, value);
        // An IOException while deleting is ignored so that a leftover file does not fail the test.
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
