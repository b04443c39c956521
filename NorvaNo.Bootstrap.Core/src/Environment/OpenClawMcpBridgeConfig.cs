using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorvaNo.Bootstrap.Core.Security;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// The secret and bridge plumbing shared by the NorvaNo programs: finds the SecretStore,
/// MCP proxy, AgentMail bridge and MCP bridge executables in the install tree, runs SecretStore
/// commands, keeps the SecretStore vault key, the MCP bridge secret, the OpenClaw gateway token
/// and the Hermes API key, and builds the OpenClaw config pieces that point at them.
/// </summary>
/// <remarks>
/// The SecretStore takes its vault key in NORVANO_SECRETSTORE_KEY: <c>get &lt;id&gt;</c> prints
/// the value (exit code 2 for a missing id), <c>set &lt;id&gt;</c> reads it on stdin,
/// <c>delete &lt;id&gt;</c> removes it, and <c>resolve</c> answers one ResolveRequest JSON line
/// with one ResolveResponse line (OpenClaw's exec secret provider protocol).
/// </remarks>
public static class OpenClawMcpBridgeConfig
{
    public const string ProviderName = "norvano";
    public const string GatewayTokenSecretId = "openclaw/gateway-token";
    public const string McpBridgeSecretId = "mcp-bridge/agent-secret";
    public const string HermesApiKeySecretId = "hermes/api-server-key";
    public const string SecretStoreKeyEnvVar = "NORVANO_SECRETSTORE_KEY";
    public const string SecretStoreKeyFileName = "secretstore.key";

    /// <summary>The SecretStore's exit code for a <c>get</c> of an id it does not hold.</summary>
    public const int SecretNotFoundExitCode = 2;

    // A key file that starts with this names the protector that keeps the key.
    private const string ProtectedKeyPrefix = "protector:";

    private static readonly IRootKeyProtector[] RootKeyProtectors =
        [new LinuxSecretServiceProtector(), new MacOsKeychainProtector()];

    private static readonly TimeSpan SecretStoreTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The install root the executables are looked up under first. The wizard sets it after
    /// extracting the payload; installed programs set it from their own path.
    /// </summary>
    public static string? InstallDirectoryHint { get; set; }

    /// <summary>Outcome class of a batch secret read.</summary>
    public enum SecretResolveStatus
    {
        Ok,
        BinaryNotFound,
        ResolveFailed,
    }

    /// <summary>Values of a batch secret read; ids the store lacks are absent from Values.</summary>
    public sealed record SecretBatchResult(
        IReadOnlyDictionary<string, string> Values,
        SecretResolveStatus Status,
        string? Error)
    {
        public static SecretBatchResult Ok(IReadOnlyDictionary<string, string> values) =>
            new(values, SecretResolveStatus.Ok, null);

        public static SecretBatchResult Failed(SecretResolveStatus status, string error) =>
            new(new Dictionary<string, string>(), status, error);
    }

    // ------------------------------------------------------------------
    // Install tree
    // ------------------------------------------------------------------

    /// <summary>
    /// Sets <see cref="InstallDirectoryHint"/> from this process's own path: its folder when the
    /// component folders sit beside it, else the parent (programs in a component subfolder).
    /// An existing hint is kept. Returns whether a hint is set afterwards.
    /// </summary>
    public static bool TrySetInstallDirectoryHintFromProcess()
    {
        if (!string.IsNullOrWhiteSpace(InstallDirectoryHint))
            return true;

        var processPath = System.Environment.ProcessPath;
        var processDir = string.IsNullOrEmpty(processPath) ? AppContext.BaseDirectory : Path.GetDirectoryName(processPath);
        if (string.IsNullOrEmpty(processDir))
            return false;

        foreach (var candidate in new[] { processDir, Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(processDir)) })
        {
            if (!string.IsNullOrEmpty(candidate) && Directory.Exists(Path.Combine(candidate, "secretstore")))
            {
                InstallDirectoryHint = candidate;
                return true;
            }
        }

        return false;
    }

    public static string? ResolveSecretStoreExePath() => ResolveComponentExe("secretstore", "NorvaNo.SecretStore");

    public static string? ResolveMcpProxyExePath() => ResolveComponentExe("mcp-proxy", "NorvaNo.McpProxy");

    public static string? ResolveAgentMailBridgeExePath() =>
        ResolveComponentExe("agentmailbridge", "NorvaNo.Integrations.AgentMailBridge");

    public static string? ResolveMcpBridgeExePath() => ResolveComponentExe("mcpbridge", "NorvaNo.McpBridge");

    private static string? ResolveComponentExe(string component, string exeName)
    {
        var fileName = OperatingSystem.IsWindows() ? exeName + ".exe" : exeName;
        var baseDir = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        var roots = new[] { InstallDirectoryHint, baseDir, Path.GetDirectoryName(baseDir) };
        foreach (var root in roots)
        {
            if (string.IsNullOrWhiteSpace(root))
                continue;

            foreach (var dir in new[]
                     {
                         Path.Combine(root, component),
                         MacBundleLayout.ResolveComponentDirectoryFromInstallRoot(root, component),
                     })
            {
                var path = Path.Combine(dir, fileName);
                if (File.Exists(path))
                    return path;
            }
        }

        return null;
    }

    // ------------------------------------------------------------------
    // SecretStore
    // ------------------------------------------------------------------

    /// <summary>
    /// Runs one SecretStore command given as one string: <c>get &lt;id&gt;</c>,
    /// <c>delete &lt;id&gt;</c> or <c>set &lt;id&gt; &lt;value&gt;</c> (the value goes to the
    /// child on stdin, never on its command line). Returns the trimmed stdout on exit code 0,
    /// else the error text. A <c>get</c> of an id the store does not hold succeeds with an
    /// empty value, so callers can tell "absent" (generate one) from "unreadable" (do not).
    /// </summary>
    public static (bool ok, string output) RunSecretStoreCommand(string? exePath, string arguments)
    {
        if (string.IsNullOrWhiteSpace(exePath))
            return (false, "SecretStore executable not found.");

        var parts = arguments.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
            return (false, $"Invalid SecretStore command '{parts.FirstOrDefault()}'.");

        string? stdin = null;
        if (string.Equals(parts[0], "set", StringComparison.Ordinal))
            stdin = parts.Length > 2 ? parts[2] : string.Empty;

        var (exitCode, stdout, stderr) = RunSecretStore(exePath, [parts[0], parts[1]], stdin);
        if (exitCode == SecretNotFoundExitCode && string.Equals(parts[0], "get", StringComparison.Ordinal))
            return (true, string.Empty);
        return exitCode == 0
            ? (true, stdout.Trim())
            : (false, string.IsNullOrWhiteSpace(stderr) ? $"SecretStore exited with code {exitCode}." : stderr.Trim());
    }

    /// <summary>
    /// Reads several secrets in one SecretStore run (the exec-provider <c>resolve</c> mode).
    /// </summary>
    public static SecretBatchResult TryReadSecrets(IReadOnlyList<string> ids)
    {
        var exe = ResolveSecretStoreExePath();
        if (exe is null)
            return SecretBatchResult.Failed(SecretResolveStatus.BinaryNotFound, "SecretStore executable not found.");

        try
        {
            var request = new JsonObject
            {
                ["protocolVersion"] = 1,
                ["provider"] = ProviderName,
                ["ids"] = new JsonArray(ids.Select(id => (JsonNode?)JsonValue.Create(id)).ToArray()),
            };
            var (exitCode, stdout, stderr) = RunSecretStore(exe, ["resolve"], request.ToJsonString() + "\n");
            if (exitCode != 0)
                return SecretBatchResult.Failed(SecretResolveStatus.ResolveFailed,
                    string.IsNullOrWhiteSpace(stderr) ? $"SecretStore exited with code {exitCode}." : stderr.Trim());

            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            if (JsonNode.Parse(stdout)?["values"] is JsonObject map)
            {
                foreach (var (id, value) in map)
                {
                    if (value is JsonValue v && v.TryGetValue<string>(out var text))
                        values[id] = text;
                }
            }

            return SecretBatchResult.Ok(values);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or IOException
                                       or System.ComponentModel.Win32Exception)
        {
            return SecretBatchResult.Failed(SecretResolveStatus.ResolveFailed, ex.Message);
        }
    }

    private static (int ExitCode, string Stdout, string Stderr) RunSecretStore(
        string exePath,
        IReadOnlyList<string> args,
        string? stdin)
    {
        var psi = new ProcessStartInfo(exePath)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var arg in args)
            psi.ArgumentList.Add(arg);

        // The store cannot open without its vault key, so a first use creates it.
        var dataDir = OpenClawService.GetNorvaNoDataDirectory();
        psi.Environment[SecretStoreKeyEnvVar] = ReadSecretStoreKey(dataDir) ?? EnsureSecretStoreKey(dataDir);
        psi.Environment["NORVANO_DATA_DIR"] = dataDir;

        using var process = Process.Start(psi) ?? throw new InvalidOperationException("SecretStore could not be started.");
        var stdoutTask = process.StandardOutput.ReadToEndAsync();
        var stderrTask = process.StandardError.ReadToEndAsync();
        if (stdin is not null)
            process.StandardInput.Write(stdin);
        process.StandardInput.Close();

        if (!process.WaitForExit(SecretStoreTimeout))
        {
            try { process.Kill(entireProcessTree: true); } catch { }
            return (-1, string.Empty, "SecretStore timed out.");
        }

        return (process.ExitCode, stdoutTask.GetAwaiter().GetResult(), stderrTask.GetAwaiter().GetResult());
    }

    /// <summary>
    /// The SecretStore vault key: <c>&lt;data&gt;/keys/secretstore.key</c>, created (random,
    /// owner-only) when absent. Returns the key.
    /// </summary>
    public static string EnsureSecretStoreKey(string? dataRoot = null)
    {
        var path = GetSecretStoreKeyPath(dataRoot);
        var existing = ReadKeyFile(path);
        if (existing is not null)
            return existing;
        // A key the OS keeps but cannot hand out now (locked keyring) is never replaced.
        if (File.Exists(path) && File.ReadAllText(path).StartsWith(ProtectedKeyPrefix, StringComparison.Ordinal))
            throw new InvalidOperationException("The SecretStore key is kept by the OS keychain, which cannot be read in this session.");

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Where the OS keeps secrets (Secret Service, login keychain) the key lives there, one per
        // user, and the owner-only file names the protector; elsewhere the file holds the key.
        var protector = RootKeyProtectors.FirstOrDefault(p => p.IsAvailable);
        var key = protector is null ? null : TryUnprotect(protector);
        if (key is null)
        {
            key = SecretGenerator.GenerateAdminKey(32);
            protector?.Protect(System.Text.Encoding.UTF8.GetBytes(key));
        }

        var temp = path + ".tmp";
        File.WriteAllText(temp, protector is null ? key : ProtectedKeyPrefix + protector.Id);
        KeyFilePermissions.Restrict(temp);
        try
        {
            // A racing process that created the key first wins; its key is returned.
            File.Move(temp, path, overwrite: false);
        }
        catch (IOException)
        {
            File.Delete(temp);
        }

        return ReadKeyFile(path) ?? key;
    }

    /// <summary>
    /// The vault key from NORVANO_SECRETSTORE_KEY, else from the key file; null when neither
    /// holds one. Never creates a key.
    /// </summary>
    public static string? ReadSecretStoreKey(string? dataRoot = null)
    {
        var fromEnv = System.Environment.GetEnvironmentVariable(SecretStoreKeyEnvVar);
        if (!string.IsNullOrWhiteSpace(fromEnv))
            return fromEnv.Trim();
        return ReadKeyFile(GetSecretStoreKeyPath(dataRoot));
    }

    private static string GetSecretStoreKeyPath(string? dataRoot) =>
        Path.Combine(
            string.IsNullOrWhiteSpace(dataRoot) ? OpenClawService.GetNorvaNoDataDirectory() : dataRoot,
            "keys",
            SecretStoreKeyFileName);

    private static string? ReadKeyFile(string path)
    {
        if (!File.Exists(path))
            return null;
        var text = File.ReadAllText(path).Trim();
        if (text.StartsWith(ProtectedKeyPrefix, StringComparison.Ordinal))
        {
            var protector = RootKeyProtectors.FirstOrDefault(p => p.Id == text[ProtectedKeyPrefix.Length..]);
            return protector is null ? null : TryUnprotect(protector);
        }

        return text.Length == 0 ? null : text;
    }

    private static string? TryUnprotect(IRootKeyProtector protector)
    {
        try
        {
            return System.Text.Encoding.UTF8.GetString(protector.Unprotect([]));
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    // ------------------------------------------------------------------
    // Secrets kept in the SecretStore
    // ------------------------------------------------------------------

    /// <summary>
    /// The MCP bridge agent secret (SecretStore id <c>mcp-bridge/agent-secret</c>), generated and
    /// stored when absent. Throws <see cref="InvalidOperationException"/> when the SecretStore
    /// cannot be found, read or written.
    /// </summary>
    public static string EnsureMcpBridgeSecret(
        string dataDir,
        Func<string?>? resolveSecretStoreExe = null,
        Func<string?, string, (bool ok, string output)>? runSecretStore = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDir);
        EnsureSecretStoreKey(dataDir);
        var (ok, value, error, _) = EnsureSecret(
            McpBridgeSecretId,
            null,
            resolveSecretStoreExe ?? ResolveSecretStoreExePath,
            runSecretStore ?? RunSecretStoreCommand);
        return ok ? value! : throw new InvalidOperationException(error);
    }

    /// <summary>The MCP bridge agent secret, or null when it cannot be read or is not set.</summary>
    public static string? ReadMcpBridgeSecret(
        string dataDir,
        Func<string?>? resolveSecretStoreExe = null,
        Func<string?, string, (bool ok, string output)>? runSecretStore = null) =>
        ReadSecret(McpBridgeSecretId, resolveSecretStoreExe ?? ResolveSecretStoreExePath, runSecretStore ?? RunSecretStoreCommand);

    /// <summary>
    /// Makes sure the SecretStore holds the OpenClaw gateway token: stores
    /// <paramref name="token"/> when given, else keeps the stored one or generates one.
    /// </summary>
    public static (bool ok, string? token, string error, bool generated) EnsureGatewayTokenInSecretStore(
        string? token,
        Func<string?> resolveSecretStoreExe,
        Func<string?, string, (bool ok, string output)> runSecretStore) =>
        EnsureSecret(GatewayTokenSecretId, token, resolveSecretStoreExe, runSecretStore);

    /// <summary>
    /// The wizard's one call: the MCP bridge secret and the gateway token. A bridge secret
    /// failure throws; a gateway token failure is reported in the tuple.
    /// </summary>
    public static (string bridgeSecret, bool gatewayTokenOk, string? gatewayToken, string gatewayError, bool generated)
        EnsureBridgeAndGatewaySecrets(string dataDir)
    {
        var bridgeSecret = EnsureMcpBridgeSecret(dataDir);
        var (ok, token, error, generated) =
            EnsureGatewayTokenInSecretStore(null, ResolveSecretStoreExePath, RunSecretStoreCommand);
        return (bridgeSecret, ok, token, error, generated);
    }

    public static string? ReadHermesApiKey(
        Func<string?>? resolveSecretStoreExe = null,
        Func<string?, string, (bool ok, string output)>? runSecretStore = null) =>
        ReadSecret(HermesApiKeySecretId, resolveSecretStoreExe ?? ResolveSecretStoreExePath, runSecretStore ?? RunSecretStoreCommand);

    public static (bool ok, string error) SetHermesApiKey(
        string apiKey,
        Func<string?>? resolveSecretStoreExe = null,
        Func<string?, string, (bool ok, string output)>? runSecretStore = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(apiKey);
        var exe = (resolveSecretStoreExe ?? ResolveSecretStoreExePath)();
        if (string.IsNullOrWhiteSpace(exe))
            return (false, "SecretStore executable not found.");
        var (ok, output) = (runSecretStore ?? RunSecretStoreCommand)(exe, $"set {HermesApiKeySecretId} {apiKey}");
        return ok ? (true, string.Empty) : (false, "Failed to store the Hermes API key: " + output);
    }

    private static string? ReadSecret(
        string id,
        Func<string?> resolveSecretStoreExe,
        Func<string?, string, (bool ok, string output)> runSecretStore)
    {
        var exe = resolveSecretStoreExe();
        if (string.IsNullOrWhiteSpace(exe))
            return null;
        var (ok, output) = runSecretStore(exe, $"get {id}");
        return ok && !string.IsNullOrWhiteSpace(output) ? output.Trim() : null;
    }

    private static (bool ok, string? value, string error, bool generated) EnsureSecret(
        string id,
        string? value,
        Func<string?> resolveSecretStoreExe,
        Func<string?, string, (bool ok, string output)> runSecretStore)
    {
        var exe = resolveSecretStoreExe();
        if (string.IsNullOrWhiteSpace(exe))
            return (false, null, $"SecretStore executable not found; cannot store '{id}'.", false);

        var generated = false;
        if (string.IsNullOrWhiteSpace(value))
        {
            var (readOk, existing) = runSecretStore(exe, $"get {id}");
            if (!readOk)
                // A failed read does not prove the entry is absent, so nothing is generated.
                return (false, null, $"Could not read '{id}' from SecretStore: {existing}", false);
            if (!string.IsNullOrWhiteSpace(existing))
                return (true, existing.Trim(), string.Empty, false);

            value = SecretGenerator.GenerateAgentSecret(32);
            generated = true;
        }

        var (setOk, setOutput) = runSecretStore(exe, $"set {id} {value}");
        return setOk
            ? (true, value, string.Empty, generated)
            : (false, null, $"Failed to store '{id}' in SecretStore: {setOutput}", false);
    }

    // ------------------------------------------------------------------
    // openclaw.json pieces
    // ------------------------------------------------------------------

    /// <summary>gateway.auth.token: a SecretRef resolved through the norvano exec provider.</summary>
    public static Dictionary<string, object?> BuildGatewayTokenSecretRef() => new()
    {
        ["source"] = "exec",
        ["provider"] = ProviderName,
        ["id"] = GatewayTokenSecretId,
    };

    /// <summary>
    /// secrets.providers.norvano: OpenClaw runs the SecretStore in <c>resolve</c> mode, handing
    /// it the vault key from its own environment.
    /// </summary>
    public static Dictionary<string, object?> BuildNorvaNoExecProvider(string secretStorePath) => new()
    {
        ["source"] = "exec",
        ["command"] = secretStorePath,
        ["args"] = new[] { "resolve" },
        ["passEnv"] = new[] { SecretStoreKeyEnvVar, "NORVANO_DATA_DIR" },
        ["jsonOnly"] = true,
    };

    /// <summary>Trims whitespace and trailing slashes; a URL without a scheme gets http://.</summary>
    public static string NormalizeGatewayUrl(string gatewayUrl)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gatewayUrl);
        var url = gatewayUrl.Trim().TrimEnd('/');
        if (!url.Contains("://", StringComparison.Ordinal))
            url = "http://" + url;
        return url;
    }

    /// <summary>
    /// The <c>mcp.servers.norvano</c> entry. Host-managed installs run the stdio bridge, whose
    /// agent secret stays a <c>${NORVANO_AGENT_SECRET}</c> placeholder that OpenClaw fills from
    /// the launch environment; Docker installs reach the gateway over HTTP.
    /// </summary>
    public static (bool ok, Dictionary<string, object?>? config, string error) CreateMcpServerConfig(
        OpenClawNorvaNoMcpTransport transport,
        string gatewayUrl,
        string? mcpBridgePath,
        string? mcpBridgeSecret)
    {
        var url = NormalizeGatewayUrl(gatewayUrl);
        if (transport == OpenClawNorvaNoMcpTransport.DockerHttp)
            return (true, new Dictionary<string, object?> { ["url"] = url + "/mcp" }, string.Empty);

        if (string.IsNullOrWhiteSpace(mcpBridgePath))
            return (false, null, "MCP Bridge executable not found. Host-managed OpenClaw installs require stdio MCP transport.");
        if (string.IsNullOrWhiteSpace(mcpBridgeSecret))
            return (false, null, "MCP Bridge agent secret is not configured.");

        return (true, new Dictionary<string, object?>
        {
            ["command"] = mcpBridgePath,
            ["args"] = Array.Empty<string>(),
            ["env"] = new Dictionary<string, string>
            {
                ["NORVANO_GATEWAY_URL"] = url,
                ["NORVANO_AGENT_ID"] = "openclaw-mcp-bridge",
                ["NORVANO_AGENT_SECRET"] = "${NORVANO_AGENT_SECRET}",
            },
        }, string.Empty);
    }

    /// <summary>Checks that the live <c>mcp.servers.norvano</c> entry is the one CreateMcpServerConfig builds.</summary>
    public static (bool ok, string message) ValidateMcpConfig(
        JsonElement root,
        OpenClawNorvaNoMcpTransport transport,
        string gatewayUrl,
        string? mcpBridgePath)
    {
        if (!root.TryGetProperty("mcp", out var mcp)
            || mcp.ValueKind != JsonValueKind.Object
            || !mcp.TryGetProperty("servers", out var servers)
            || servers.ValueKind != JsonValueKind.Object
            || !servers.TryGetProperty(ProviderName, out var entry)
            || entry.ValueKind != JsonValueKind.Object)
        {
            return (false, "NorvaNo MCP server is not configured. Re-run configuration.");
        }

        var url = NormalizeGatewayUrl(gatewayUrl);
        if (transport == OpenClawNorvaNoMcpTransport.DockerHttp)
        {
            return entry.TryGetProperty("url", out var urlEl) && urlEl.ValueKind == JsonValueKind.String
                   && string.Equals(urlEl.GetString(), url + "/mcp", StringComparison.OrdinalIgnoreCase)
                ? (true, "OpenClaw configuration verified.")
                : (false, "NorvaNo MCP server URL does not match the gateway. Re-run configuration.");
        }

        if (!entry.TryGetProperty("command", out var cmdEl) || cmdEl.ValueKind != JsonValueKind.String
            || !string.Equals(cmdEl.GetString(), mcpBridgePath, StringComparison.Ordinal))
        {
            return (false, "NorvaNo MCP server does not run the installed MCP Bridge. Re-run configuration.");
        }

        if (!entry.TryGetProperty("env", out var env) || env.ValueKind != JsonValueKind.Object
            || !env.TryGetProperty("NORVANO_GATEWAY_URL", out var envUrl) || envUrl.ValueKind != JsonValueKind.String
            || !string.Equals(NormalizeGatewayUrl(envUrl.GetString() ?? string.Empty), url, StringComparison.OrdinalIgnoreCase))
        {
            return (false, "NorvaNo MCP server gateway URL does not match. Re-run configuration.");
        }

        return (true, "OpenClaw configuration verified.");
    }

    /// <summary>
    /// Re-applies the NorvaNo-owned state of an existing openclaw.json after an update or move of
    /// the install: the bridge secret and gateway token exist, and the norvano exec provider and
    /// MCP bridge command point at the executables of this install. The admin key is stored
    /// under <c>proxy/admin-key</c> when the store has none. A missing config is left to
    /// <see cref="OpenClawConfigManager.WriteConfig(string, OpenClawInstallMode)"/>.
    /// </summary>
    public static void RepairOpenClawConfig(string? adminKey)
    {
        var dataDir = OpenClawService.GetNorvaNoDataDirectory();
        EnsureSecretStoreKey(dataDir);
        var exe = ResolveSecretStoreExePath();
        if (exe is not null && !string.IsNullOrWhiteSpace(adminKey) && ReadSecret("proxy/admin-key", () => exe, RunSecretStoreCommand) is null)
            RunSecretStoreCommand(exe, $"set proxy/admin-key {adminKey}");

        var mode = OpenClawInstallDetector.DetectInstallMode();
        var configPath = OpenClawConfigManager.FindConfigPath(mode);
        if (configPath is null)
            return;

        try
        {
            EnsureMcpBridgeSecret(dataDir);
            EnsureGatewayTokenInSecretStore(null, ResolveSecretStoreExePath, RunSecretStoreCommand);
        }
        catch (InvalidOperationException)
        {
            // VerifyConfig reports the missing secrets; the paths below are still repaired.
        }

        var bridge = ResolveMcpBridgeExePath();
        OpenClawConfigManager.WriteFullConfigUnderLock(root =>
        {
            var changed = false;
            if (exe is not null && root["secrets"]?["providers"]?[ProviderName] is JsonObject provider
                && provider["command"]?.GetValue<string>() != exe)
            {
                provider["command"] = exe;
                changed = true;
            }

            if (bridge is not null && root["mcp"]?["servers"]?[ProviderName] is JsonObject server
                && server["command"] is JsonValue command && command.GetValue<string>() != bridge)
            {
                server["command"] = bridge;
                changed = true;
            }

            // Nothing to re-point writes nothing (and takes no snapshot).
            return changed ? root : null;
        }, "repair", mode);
    }
}
