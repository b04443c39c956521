using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using ModelContextProtocol.Client;

namespace NorvaNo.Tests.AgentMailBridge;

/// <summary>
/// Starts the AgentMail stand-in (stubs/agentmail) on a free loopback port with three messages, and the built
/// bridge (artifacts/install/agentmailbridge) as an MCP client's stdio server pointed at it.
/// </summary>
public sealed class AgentMailFixture : IAsyncLifetime
{
    public const string ApiKey = "test-agentmail-key";

    private readonly string _tempDir = Directory.CreateTempSubdirectory("agentmail-").FullName;
    private Process? _stub;

    public static string RepoRoot { get; } = TestPaths.RepositoryRoot();
    public static string BridgeExe { get; } = Exe("artifacts/install/agentmailbridge/NorvaNo.Integrations.AgentMailBridge");
    public string ApiBase { get; private set; } = "";
    public McpClient Client { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        var messages = Path.Combine(_tempDir, "messages.json");
        await File.WriteAllTextAsync(messages, """
            {"messages": [
              {"inbox_id": "ops@agentmail.to", "message_id": "m1", "timestamp": "2026-01-01T08:00:00Z", "subject": "first", "text": "body one"},
              {"inbox_id": "ops@agentmail.to", "message_id": "m2", "timestamp": "2026-01-02T08:00:00Z", "subject": "second", "text": "body two"},
              {"inbox_id": "sales@agentmail.to", "message_id": "m3", "timestamp": "2026-01-03T08:00:00Z", "subject": "third", "text": "body three"}
            ]}
            """);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var psi = new ProcessStartInfo(Exe("artifacts/stubs/agentmail/AgentMailStub"))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = _tempDir,
        };
        foreach (var arg in new[] { "--port", port.ToString(), "--key", ApiKey, "--messages", messages })
        {
            psi.ArgumentList.Add(arg);
        }
        _stub = Process.Start(psi)!;
        _stub.OutputDataReceived += (_, _) => { };
        _stub.ErrorDataReceived += (_, _) => { };
        _stub.BeginOutputReadLine();
        _stub.BeginErrorReadLine();

        ApiBase = $"http://127.0.0.1:{port}/v0";
        using var http = new HttpClient();
        for (var i = 0; ; i++)
        {
            try
            {
                await http.GetAsync(ApiBase + "/messages");
                break;
            }
            catch (HttpRequestException) when (i < 100)
            {
                await Task.Delay(200);
            }
        }

        Client = await McpClient.CreateAsync(new StdioClientTransport(new StdioClientTransportOptions
        {
            Name = "agentmailbridge",
            Command = BridgeExe,
            WorkingDirectory = _tempDir,
            EnvironmentVariables = new Dictionary<string, string?>
            {
                ["AGENTMAIL_API_KEY"] = ApiKey,
                ["AGENTMAIL_API_BASE"] = ApiBase,
            },
        }));
    }

    public async Task DisposeAsync()
    {
        // Client is still null if initialization failed before the bridge was started.
        if (Client is not null)
        {
            await Client.DisposeAsync();
        }
        if (_stub is { HasExited: false })
        {
            _stub.Kill(entireProcessTree: true);
            await _stub.WaitForExitAsync();
        }
        _stub?.Dispose();
        Directory.Delete(_tempDir, recursive: true);
    }

    /// <summary>
    /// Paths are relative to the repository root; on Windows the executable name gets .exe
    /// appended.
    /// </summary>
    private static string Exe(string relativePath) =>
        Path.Combine(RepoRoot, relativePath) + (OperatingSystem.IsWindows() ? ".exe" : "");
}
