using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using NorvaNo.Bootstrap.Core.Agents;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Core.SupervisorControl;

namespace NorvaNo.Tests.Supervisor;

/// <summary>
/// Runs the built supervisor (artifacts/install/supervisor/NorvaNo.Supervisor --data-dir D) as the
/// tray or the OS service would: a temporary data folder and HOME, the `openclaw` and `hermes`
/// stand-ins first on PATH, the admin key stored beforehand in the SecretStore (the supervisor
/// reads it from there), and the signed control socket published in its runtime record.
/// </summary>
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public sealed class SupervisorHost : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("norvano-supervisor-").FullName;
    private SupervisorControlClient? _control;

    public SupervisorHost(bool createDataDirectory = true, params string[] installedAgents)
    {
        DataDirectory = Path.Combine(_root, "data");
        Home = Path.Combine(_root, "home");
        Directory.CreateDirectory(Home);
        if (!createDataDirectory)
            return;

        Directory.CreateDirectory(DataDirectory);
        if (installedAgents.Length > 0)
            ActiveAgentStore.WriteInstalledAsync(installedAgents, installedAgents[0], DataDirectory).GetAwaiter().GetResult();
        SecretStore("set", "proxy/admin-key", AdminKey);
        if (installedAgents.Contains("hermes"))
        {
            SecretStore("set", OpenClawMcpBridgeConfig.HermesApiKeySecretId, "hermes-test-key");
            Directory.CreateDirectory(Path.Combine(Home, ".hermes"));
            File.WriteAllText(Path.Combine(Home, ".hermes", ".env"), "API_SERVER_ENABLED=true\nAPI_SERVER_PORT=8642\nAPI_SERVER_HOST=127.0.0.1\n");
        }
    }

    public string DataDirectory { get; }
    public string Home { get; }
    public string AdminKey { get; } = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
    public Process? Process { get; private set; }

    /// <summary>Extra environment for the supervisor and the programs it starts (e.g. Gateway__* settings).</summary>
    public Dictionary<string, string> Environment { get; } = [];

    public SupervisorControlClient Control => _control ??= new SupervisorControlClient(DataDirectory, AdminKey);

    /// <summary>
    /// Starts one more supervisor process on this data folder, or another program of the install
    /// tree (the tray, which starts the supervisor itself), run through <paramref name="wrapper"/>
    /// (e.g. xvfb-run).
    /// </summary>
    public Process Start(string program = "artifacts/install/supervisor/NorvaNo.Supervisor", params string[] wrapper)
    {
        var root = TestPaths.RepositoryRoot();
        var command = wrapper.Append(Path.Combine(root, program)).ToArray();
        var startInfo = new ProcessStartInfo(command[0])
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        foreach (var argument in command.Skip(1))
            startInfo.ArgumentList.Add(argument);
        startInfo.ArgumentList.Add("--data-dir");
        startInfo.ArgumentList.Add(DataDirectory);
        startInfo.Environment["HOME"] = Home;
        startInfo.Environment.Remove("NORVANO_DATA_DIR");
        startInfo.Environment["PATH"] = string.Join(Path.PathSeparator,
            Path.Combine(root, "artifacts/stubs/openclaw"), Path.Combine(root, "artifacts/stubs/hermes"), System.Environment.GetEnvironmentVariable("PATH"));
        foreach (var (name, value) in Environment) startInfo.Environment[name] = value;
        var process = Process.Start(startInfo)!;
        process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
        process.StandardError.BaseStream.CopyToAsync(Stream.Null);
        Process ??= process;
        return process;
    }

    /// <summary>Waits until the control socket answers a signed status that reports Ready.</summary>
    public async Task<SupervisorStatusSnapshot> WaitReadyAsync()
    {
        var deadline = DateTime.UtcNow.AddSeconds(120);
        while (DateTime.UtcNow < deadline && !Process!.HasExited)
        {
            if (SupervisorRuntimeFile.TryRead(DataDirectory)?.SocketPath is { Length: > 0 } &&
                await Control.GetStatusAsync() is { Ready: true } status)
            {
                return status;
            }
            await Task.Delay(500);
        }
        throw new InvalidOperationException("The supervisor did not become ready.");
    }

    /// <summary>A client of the supervisor's gateway on 127.0.0.1:5100, signed in as the local admin.</summary>
    public async Task<HttpClient> SignedInGatewayClientAsync()
    {
        var client = new HttpClient(new HttpClientHandler { CookieContainer = new System.Net.CookieContainer() }) { BaseAddress = new Uri("http://127.0.0.1:5100") };
        using var session = new HttpRequestMessage(HttpMethod.Post, "/api/local/session");
        session.Headers.Add("X-Admin-Key", AdminKey);
        (await client.SendAsync(session)).EnsureSuccessStatusCode();
        return client;
    }

    /// <summary>Every live process descended from the supervisor, by pid and command name.</summary>
    public Dictionary<int, string> Descendants()
    {
        var parents = new Dictionary<int, (int Parent, string Name)>();
        foreach (var directory in Directory.EnumerateDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(directory), NumberStyles.None, CultureInfo.InvariantCulture, out var pid))
                continue;
            try
            {
                var stat = File.ReadAllText(Path.Combine(directory, "stat"));
                var close = stat.LastIndexOf(')');
                var fields = stat[(close + 2)..].Split(' ');
                if (fields[0] == "Z")
                    continue;
                parents[pid] = (int.Parse(fields[1], CultureInfo.InvariantCulture), stat[(stat.IndexOf('(') + 1)..close]);
            }
            catch (IOException)
            {
            }
        }

        var found = new Dictionary<int, string>();
        var frontier = new Queue<int>([Process!.Id]);
        while (frontier.Count > 0)
        {
            var parent = frontier.Dequeue();
            foreach (var (pid, entry) in parents.Where(p => p.Value.Parent == parent))
            {
                if (found.TryAdd(pid, entry.Name))
                    frontier.Enqueue(pid);
            }
        }
        return found;
    }

    public void Dispose()
    {
        if (Process is { HasExited: false })
        {
            try { Control.StopAsync().GetAwaiter().GetResult(); } catch (Exception) { }
            if (!Process.WaitForExit(60_000)) Process.Kill(entireProcessTree: true);
        }
        _control?.Dispose();
        Process?.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>A secret the supervisor or gateway keeps in the SecretStore (e.g. the MCP bridge secret).</summary>
    public string ReadSecret(string id) => SecretStore("get", id, string.Empty);

    internal string SecretStore(string verb, string id, string value)
    {
        var startInfo = new ProcessStartInfo(Path.Combine(TestPaths.RepositoryRoot(), "artifacts/install/secretstore/NorvaNo.SecretStore"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        startInfo.ArgumentList.Add(verb);
        startInfo.ArgumentList.Add(id);
        startInfo.Environment["NORVANO_SECRETSTORE_KEY"] = OpenClawMcpBridgeConfig.EnsureSecretStoreKey(DataDirectory);
        startInfo.Environment["NORVANO_DATA_DIR"] = DataDirectory;
        startInfo.Environment["HOME"] = Home;
        using var process = Process.Start(startInfo)!;
        process.StandardInput.Write(value);
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException("SecretStore " + verb + " failed: " + process.StandardError.ReadToEnd());
        return output.Trim();
    }
}
