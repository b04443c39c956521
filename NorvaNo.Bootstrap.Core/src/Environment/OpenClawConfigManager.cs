using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Manages the OpenClaw gateway configuration file for NorvaNo integration.
/// Writes the NorvaNo MCP server entry, the gateway auth block and the tool
/// policy, verifies them, and maintains NorvaNo-owned MCP server entries.
/// Idempotent — merges additively — and refuses to modify gateway entries it
/// does not own.
/// </summary>
public static class OpenClawConfigManager
{
    private const string ConfigFileName = "openclaw.json";
    /// <summary>Marker key carried by NorvaNo-owned gateway entries.</summary>
    public const string OwnershipMarkerKey = "x-norvano";

    /// <summary>Stable instanceId for the NorvaNo System bridge.</summary>
    public const string SystemBridgeInstanceId = "system:norvano-bridge";

    /// <summary>integrationId for the NorvaNo System bridge.</summary>
    public const string SystemBridgeIntegrationId = "__system_bridge";

    /// <summary>Test-only override for the config file path.</summary>
    internal static string? ConfigPathOverride { get; set; }

    /// <summary>
    /// Serializes the read-modify-write cycle on the gateway config file.
    /// The Settings window writes mcp.servers.norvano, a user can
    /// uninstall the MCP bridge, and the integrity checker writes — all on
    /// whatever thread they run on. NO await may occur while the lock is held.
    /// Top-level methods hold it; the internal helper SnapshotThenWrite
    /// assumes it is held.
    /// </summary>
    private static readonly Lock _configFileLock = new();

    /// <summary>
    /// Return candidate config paths in priority order (mode-aware).
    ///
    ///   Windows: %USERPROFILE%\.openclaw\openclaw.json, plus the legacy
    ///     %APPDATA%\openclaw\openclaw.json for npm-global and unknown installs.
    ///   macOS/Linux: ~/.openclaw/openclaw.json, plus the system-wide and
    ///     ~/.local/share locations depending on the install mode.
    /// Docker mode uses a separate volume mount path.
    /// </summary>
    public static IReadOnlyList<string> GetCandidateConfigPaths(OpenClawInstallMode mode)
    {
        // UserProfile can be empty on some hosts. Path.Combine then yields relative paths such as
        // ".openclaw/openclaw.json".
        var userProfile = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        var appDataRoaming = OperatingSystem.IsWindows() ? System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) : null;

        var candidates = new List<string>();
        // Case-insensitive even on case-sensitive file systems, so two paths differing only in
        // case are listed once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void AddCandidate(string? path)
        {
            // Null or blank entries are skipped. That is how the Windows-only APPDATA path drops
            // out on other platforms.
            if (!string.IsNullOrWhiteSpace(path) && seen.Add(path))
            {
                candidates.Add(path);
            }
        }

        // NorvaNo internal Docker config path
        var dotOpenClaw = Path.Combine(userProfile, ".openclaw", ConfigFileName);
        var dockerInternal = Path.Combine(userProfile, ".openclaw", "docker", ConfigFileName);
        var appDataOpenClaw = string.IsNullOrWhiteSpace(appDataRoaming)
            ? null
            : Path.Combine(appDataRoaming, "openclaw", ConfigFileName);

        // Order is priority. FindConfigPath returns the first candidate that exists, so an earlier
        // path shadows a later one.
        switch (mode)
        {
            // Docker installs prefer the docker subdirectory but still fall back to the host
            // config.
            case OpenClawInstallMode.DockerCompose:
                AddCandidate(dockerInternal);
                AddCandidate(dotOpenClaw);
                break;
            case OpenClawInstallMode.NpmGlobal:
                AddCandidate(dotOpenClaw);
                AddCandidate(appDataOpenClaw);
                if (!OperatingSystem.IsWindows())
                {
                    AddCandidate(Path.Combine("/usr/local/etc/openclaw", ConfigFileName));
                }
                break;
            case OpenClawInstallMode.Script:
                AddCandidate(dotOpenClaw);
                if (!OperatingSystem.IsWindows())
                {
                    AddCandidate(Path.Combine("/opt/openclaw", ConfigFileName));
                    AddCandidate(Path.Combine(userProfile, ".local", "share", "openclaw", ConfigFileName));
                }
                break;
            // Unknown and any other mode try every location. On Windows that is the home path,
            // APPDATA and docker, in that order.
            default:
                AddCandidate(dotOpenClaw);
                AddCandidate(appDataOpenClaw);
                AddCandidate(dockerInternal);
                if (!OperatingSystem.IsWindows())
                {
                    AddCandidate(Path.Combine("/usr/local/etc/openclaw", ConfigFileName));
                    AddCandidate(Path.Combine("/opt/openclaw", ConfigFileName));
                    AddCandidate(Path.Combine(userProfile, ".local", "share", "openclaw", ConfigFileName));
                }
                break;
        }

        return candidates;
    }

    /// <summary>
    /// Find the existing OpenClaw config path, or null if not found
    /// (checks mode-specific candidates in priority order).
    /// </summary>
    /// <param name="mode">Install mode.</param>
    public static string? FindConfigPath(OpenClawInstallMode mode)
    {
        // An override path is never supplemented by the candidates: a missing override file yields
        // null even when a real config exists.
        if (ConfigPathOverride != null)
        {
            return File.Exists(ConfigPathOverride)
                ? ConfigPathOverride
                : null;
        }

        return GetCandidateConfigPaths(mode).FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Default config path if none exists (for creating new config).
    /// </summary>
    /// <param name="mode">
    /// Install mode (required for mode-specific defaults). Docker Compose
    /// installs use the docker subdirectory; every other mode uses
    /// ~/.openclaw/openclaw.json.
    /// </param>
    public static string GetDefaultConfigPath(OpenClawInstallMode mode)
    {
        var userProfile = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);

        return mode switch
        {
            OpenClawInstallMode.DockerCompose => Path.Combine(userProfile, ".openclaw", "docker", ConfigFileName),
            _ => Path.Combine(userProfile, ".openclaw", ConfigFileName),
        };
    }

    /// <summary>Directory containing the effective OpenClaw config, or the default directory.</summary>
    public static string GetConfigDirectory(OpenClawInstallMode mode)
    {
        // The fallback only applies when the path has no directory part.
        return Path.GetDirectoryName(FindConfigPath(mode) ?? GetDefaultConfigPath(mode))
               ?? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".openclaw");
    }

    /// <summary>
    /// Write NorvaNo MCP configuration to the OpenClaw config file.
    /// Adds a unified 'norvano' MCP server so OpenClaw can call the NorvaNo
    /// install-manager, model-setup, and workflows.* tools.
    /// Idempotent — merges additively, won't remove existing config.
    /// Emits tools.deny for NorvaNo-recommended OpenClaw built-ins.
    /// gateway.auth.token uses an exec SecretRef into the NorvaNo SecretStore (never plaintext).
    /// </summary>
    /// <param name="gatewayUrl">
    /// Gateway base URL for the MCP server.
    /// Examples: "http://openclaw.example:5100", "http://192.168.1.50:5100"
    /// </param>
    /// <param name="mode">
    /// Install mode (required for correct config path and integration shape).
    /// <see cref="OpenClawInstallMode.Unknown"/> is rejected.
    /// </param>
    /// <returns>Success flag, path to config file, error message if failed</returns>
    public static (bool Success, string? ConfigPath, string? Error) WriteConfig(
        string gatewayUrl,
        OpenClawInstallMode mode)
    {
        return WriteConfig(gatewayUrl, mode, OpenClawMcpBridgeConfig.ResolveSecretStoreExePath, OpenClawMcpBridgeConfig.RunSecretStoreCommand);
    }

    /// <summary>
    /// Testable variant: <paramref name="resolveSecretStoreExe"/> /
    /// <paramref name="runSecretStore"/> stand in for the real SecretStore lookup
    /// and process call, so tests can exercise
    /// EnsureGatewayTokenInSecretStore deterministically. The defaults preserve
    /// the production behaviour exactly.
    /// </summary>
    internal static (bool Success, string? ConfigPath, string? Error) WriteConfig(
        string gatewayUrl,
        OpenClawInstallMode mode,
        Func<string?> resolveSecretStoreExe,
        Func<string, string, (bool Success, string Output)> runSecretStore)
    {
        // Resolved before the try so the failure results can reference it.
        string configPath = FindConfigPath(mode) ?? GetDefaultConfigPath(mode);

        try
        {
            // Normalized before use, so VerifyConfig has to normalize its argument the same way
            // for the URL comparison to match.
            gatewayUrl = OpenClawMcpBridgeConfig.NormalizeGatewayUrl(gatewayUrl);

            string? configDir = Path.GetDirectoryName(configPath);
            if (!string.IsNullOrEmpty(configDir))
            {
                Directory.CreateDirectory(configDir);
            }

            // Resolved before the secret step; the stdio bridge secret further down is created
            // under this directory.
            string dataDir = OpenClawService.GetNorvaNoDataDirectory();
            (bool secretOk, string? _, string secretError, bool _) = OpenClawMcpBridgeConfig.EnsureGatewayTokenInSecretStore(
                null,
                resolveSecretStoreExe,
                runSecretStore);
            if (!secretOk)
            {
                return (false, configPath, "Failed to configure gateway auth token: " + secretError);
            }

            var gatewaySection = new Dictionary<string, object?>
            {
                ["mode"] = "local",
                ["auth"] = new Dictionary<string, object?>
                {
                    ["mode"] = "token",
                    ["token"] = OpenClawMcpBridgeConfig.BuildGatewayTokenSecretRef()
                }
            };

            var toolPolicy = new Dictionary<string, object?>
            {
                ["profile"] = "coding",
                ["deny"] = OpenClawConfigSplit.RequiredToolDenies.ToArray()
            };

            var desiredTop = new Dictionary<string, object?>
            {
                ["gateway"] = gatewaySection,
                ["tools"] = toolPolicy,
                ["agents"] = new Dictionary<string, object?>
                {
                    ["defaults"] = BuildAgentsDefaults(configPath),
                }
            };

            // This check runs after the SecretStore token step above, so an Unknown mode can still
            // have touched the secret store before it is rejected.
            if (mode == OpenClawInstallMode.Unknown)
            {
                return (false, configPath, "OpenClaw install mode is unknown. Install OpenClaw before configuring NorvaNo integration.");
            }

            // Docker Compose installs reach the bridge over HTTP. Every other mode launches it as
            // a local stdio process, which is why only that path needs a bridge secret and an
            // executable path.
            var transport = mode == OpenClawInstallMode.DockerCompose
                ? OpenClawNorvaNoMcpTransport.DockerHttp
                : OpenClawNorvaNoMcpTransport.HostManagedStdio;
            var mcpSecret = transport == OpenClawNorvaNoMcpTransport.HostManagedStdio
                ? OpenClawMcpBridgeConfig.EnsureMcpBridgeSecret(dataDir)
                : null;
            var mcpBridgePath = transport == OpenClawNorvaNoMcpTransport.HostManagedStdio
                ? OpenClawMcpBridgeConfig.ResolveMcpBridgeExePath()
                : null;
            var (serverOk, norvanoServer, serverError) = OpenClawMcpBridgeConfig.CreateMcpServerConfig(
                transport,
                gatewayUrl,
                mcpBridgePath,
                mcpSecret);
            // A null server config counts as failure even when serverOk is true, so
            // norvanoServer is non-null below.
            if (!serverOk || norvanoServer == null)
            {
                return (false, configPath, serverError);
            }

            string? secretStorePath = resolveSecretStoreExe();
            // The secrets provider block is written only when the SecretStore executable resolves.
            // A null path leaves the secrets section out of the new file entirely, because
            // "secrets" is never copied from the old file.
            if (secretStorePath is not null)
            {
                desiredTop["secrets"] = new Dictionary<string, object?>
                {
                    ["providers"] = new Dictionary<string, object?>
                    {
                        ["norvano"] = OpenClawMcpBridgeConfig.BuildNorvaNoExecProvider(secretStorePath),
                    },
                };
            }

            string? providerFromPrimary = null;
            // BuildAgentsDefaults reads the file a second time here. The model.primary value is
            // only inspected, not written. For example, "anthropic/claude" yields provider
            // "anthropic" and an auth profile key "anthropic:default". An id with no '/' adds no
            // auth section.
            if (BuildAgentsDefaults(configPath).TryGetValue("model", out var modelObj)
                && modelObj is Dictionary<string, object?> modelDict
                && modelDict.TryGetValue("primary", out var primaryObj))
            {
                var primaryId = primaryObj?.ToString();
                if (primaryId?.Contains('/') == true)
                    providerFromPrimary = primaryId.Split('/')[0];
            }

            if (providerFromPrimary is not null)
            {
                // The auth section is set only when a provider could be derived. Because "auth" is
                // an owned key and is never copied from the old file, any existing auth section is
                // dropped whenever no provider is derived.
                desiredTop["auth"] = new Dictionary<string, object?>
                {
                    ["profiles"] = new Dictionary<string, object?>
                    {
                        [providerFromPrimary + ":default"] = new Dictionary<string, object?>
                        {
                            ["provider"] = providerFromPrimary,
                            ["mode"] = "api_key",
                        },
                    },
                };
            }

            JsonObject? preservedForeignNodes = null;
            if (File.Exists(configPath))
            {
                try
                {
                    var existingNode = JsonNode.Parse(File.ReadAllText(configPath)) as JsonObject;
                    if (existingNode is not null)
                    {
                        var norvanoOwnedKeys = new HashSet<string>
                        {
                            "gateway", "agents", "tools", "secrets", "auth"
                        };
                        foreach (var kv in existingNode)
                        {
                            // The owned sections (gateway, agents, tools, secrets, auth) are never
                            // copied from the old file; they come only from desiredTop.
                            // BuildAgentsDefaults reads model and models back in separately, so
                            // those two survive.
                            if (norvanoOwnedKeys.Contains(kv.Key)) continue;
                            // mcp is rebuilt below from the existing servers.
                            if (kv.Key == "mcp") continue;
                            if (!OpenClawService.KnownConfigTopLevelKeys.Contains(kv.Key))
                                continue;
                            if (desiredTop.ContainsKey(kv.Key)) continue;
                            // Keys already in desiredTop win, so a user value never overrides a
                            // key this method sets. Only keys in KnownConfigTopLevelKeys survive;
                            // any other top-level key in the old file is dropped on rewrite. Each
                            // value is round-tripped through JSON so it can sit in the same object
                            // graph as the freshly built dictionaries.
                            desiredTop[kv.Key] = JsonSerializer.Deserialize<object?>(kv.Value.ToJsonString());
                        }
                        if (existingNode["mcp"] is JsonObject existingMcp)
                        {
                            if (existingMcp["servers"] is JsonObject existingServers)
                                preservedForeignNodes = (JsonObject)existingServers.DeepClone();
                        }
                    }
                }
                catch (JsonException)
                {
                    // Malformed; overwrite cleanly.
                }
            }

            var opts = new JsonSerializerOptions { WriteIndented = true };
            var desiredNode = JsonNode.Parse(JsonSerializer.Serialize(desiredTop, opts))!.AsObject()!;

            // Every existing server entry is kept as it stood, owned or not. Only the norvano
            // key is replaced, so a user entry stored under that exact name is overwritten here
            // without an ownership check.
            var merged = preservedForeignNodes ?? new JsonObject();
            var norvanoNode = JsonSerializer.SerializeToNode(norvanoServer)!.AsObject()!;
            // The installed_at time is taken at each call, so every rerun stamps a new time on the
            // bridge marker even when nothing else changed.
            norvanoNode[OwnershipMarkerKey] = BuildOwnershipMarker(SystemBridgeInstanceId, SystemBridgeIntegrationId, "1.0.0");
            // Removing before assigning detaches the old node first. Assigning the new node then
            // always places a fresh object under the key.
            if (merged["norvano"] != null)
                merged.Remove("norvano");
            merged["norvano"] = norvanoNode;

            var mcpNode = new JsonObject { ["servers"] = merged };
            desiredNode["mcp"] = mcpNode;

            {
                // Session defaults, the exec-mode cleanup and hardening all run on the fully
                // merged tree. This means they see user-preserved keys as well as the ones built
                // here.
                OpenClawSessionDefaults.SeedIfAbsent(
                    desiredNode,
                    OpenClawSchemaCache.GetInstalledOpenClawVersion(mode),
                    out _);
                // This runs before hardening. Apply therefore never sees a tools.exec.mode of
                // "deny", compared case-insensitively, left from an older file.
                RemoveObsoleteExecModeDeny(desiredNode);
                OpenClawHardeningRules.Apply(desiredNode, OpenClawHardeningRules.ReadRelaxedIds(), out _);

                var newJson = desiredNode.ToJsonString(opts);

                // SnapshotThenWrite captures the pre-write snapshot and then
                // writes, under the config-file lock, pre-write:install.
                lock (_configFileLock)
                {
                    SnapshotThenWrite(configPath, newJson, "pre-write:install", mode);
                }

                // Create the per-agent sessions directory OpenClaw expects.
                // Without it, OpenClaw's SQLite-backed session state crashes on
                // first run with "[SQLITE_CANTOPEN] unable to open database file"
                // inside openDatabase() — the parent dirs (~/.openclaw/agents/
                // main/sessions) do not exist after first install.
                EnsureSessionsDirectory(configPath);

                // Defense-in-depth: OpenClaw intentionally does not honor GateClaw's
                // ask=off, and a missing exec-approvals.json makes its fail-closed
                // default depend on an unproven runtime-installer requestedAsk path.
                EnsureExecApprovalsFile(configPath);

                return (true, configPath, null);
            }
        }
        catch (Exception ex)
        {
            // Any failure, including directory creation or the write itself, is reported with the
            // resolved path. A failure before the Move leaves the previous file intact.
            return (false, configPath, ex.Message);
        }
    }

    /// <summary>
    /// Verify the NorvaNo MCP block is present and parses correctly.
    /// </summary>
    public static (bool Passed, string? ConfigPath, string Message) VerifyConfig(
        string gatewayUrl = "http://localhost:5100",
        OpenClawInstallMode? mode = null)
    {
        // An explicit mode is used as given; detection runs only when the caller passes null.
        var effectiveMode = mode ?? OpenClawInstallDetector.DetectInstallMode();
        var configPath = FindConfigPath(effectiveMode);
        if (configPath == null || !File.Exists(configPath))
        {
            return (false, configPath, "Configuration file not found.");
        }

        try
        {
            gatewayUrl = OpenClawMcpBridgeConfig.NormalizeGatewayUrl(gatewayUrl);
            string json = File.ReadAllText(configPath);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Only the presence of gateway.auth.token is checked, not its shape. A plaintext token
            // would also pass here.
            if (!root.TryGetProperty("gateway", out var gatewayElement)
                || !gatewayElement.TryGetProperty("auth", out var authElement)
                || !authElement.TryGetProperty("token", out _))
            {
                return (false, configPath, "Gateway auth token is not configured.");
            }

            // The check is exact and case-sensitive, and covers only these three entries of
            // RequiredToolDenies. A list holding just these three still passes.
            if (!root.TryGetProperty("tools", out var toolsElement)
                || !toolsElement.TryGetProperty("deny", out var denyElement)
                || denyElement.ValueKind != JsonValueKind.Array
                || !DenyListContains(denyElement, "group:fs")
                || !DenyListContains(denyElement, "web_fetch")
                || !DenyListContains(denyElement, "group:runtime"))
            {
                return (false, configPath, "Built-in dangerous tools are not denied. Re-run configuration.");
            }

            if (root.TryGetProperty("secrets", out var secretsEl)
                && secretsEl.TryGetProperty("providers", out var providers)
                && providers.TryGetProperty("norvano", out var norvanoProvider)
                && norvanoProvider.TryGetProperty("source", out var sourceEl)
                && sourceEl.ValueKind == JsonValueKind.String
                && sourceEl.GetString() == "exec"
                && norvanoProvider.TryGetProperty("command", out var cmdEl)
                && cmdEl.ValueKind == JsonValueKind.String)
            {
                var cmdPath = cmdEl.GetString();
                // The executable is checked only when the provider is an exec source with a string
                // command. A missing or differently shaped secrets block is not treated as a
                // failure.
                if (!string.IsNullOrWhiteSpace(cmdPath) && !File.Exists(cmdPath))
                {
                    return (false, configPath,
                        $"SecretStore executable not found at '{cmdPath}'. Re-run configuration.");
                }
            }

            // The OpenClawHardeningRules pairings must hold on the live file,
            // honouring the user's relaxed rule ids.
            if (JsonNode.Parse(json) is JsonObject liveRoot)
            {
                var drift = OpenClawHardeningRules.Verify(liveRoot, OpenClawHardeningRules.ReadRelaxedIds());
                if (drift.Count > 0)
                {
                    var d = drift[0];
                    // Only the first drift is named. For example, 4 drifts give the suffix " (+3
                    // more)".
                    var more = drift.Count > 1 ? $" (+{drift.Count - 1} more)" : string.Empty;
                    return (false, configPath,
                        $"Security hardening drift: {d.Path} is '{d.Actual}', expected '{d.Expected}'{more}. Re-run configuration.");
                }
            }

            // The file checks above run even for an Unknown mode, so a broken file reports its own
            // problem before the mode error.
            if (effectiveMode == OpenClawInstallMode.Unknown)
            {
                return (false, configPath, "OpenClaw install mode is unknown. Install OpenClaw before configuring NorvaNo integration.");
            }

            var transport = effectiveMode == OpenClawInstallMode.DockerCompose
                ? OpenClawNorvaNoMcpTransport.DockerHttp
                : OpenClawNorvaNoMcpTransport.HostManagedStdio;
            var mcpBridgePath = transport == OpenClawNorvaNoMcpTransport.HostManagedStdio
                ? OpenClawMcpBridgeConfig.ResolveMcpBridgeExePath()
                : null;
            // A stdio install whose bridge executable can't be resolved fails here, before the
            // config's own MCP block is examined.
            if (transport == OpenClawNorvaNoMcpTransport.HostManagedStdio && mcpBridgePath == null)
            {
                return (false, configPath, "MCP Bridge executable not found. Host-managed OpenClaw installs require stdio MCP transport.");
            }

            var mcpBridgeSecret = transport == OpenClawNorvaNoMcpTransport.HostManagedStdio
                ? OpenClawMcpBridgeConfig.ReadMcpBridgeSecret(OpenClawService.GetNorvaNoDataDirectory())
                : null;
            if (transport == OpenClawNorvaNoMcpTransport.HostManagedStdio && mcpBridgeSecret == null)
            {
                return (false, configPath, "MCP Bridge agent secret is not configured. Re-run configuration.");
            }

            var (mcpValidationPassed, mcpValidationMessage) = OpenClawMcpBridgeConfig.ValidateMcpConfig(
                root,
                transport,
                gatewayUrl,
                mcpBridgePath);
            return (mcpValidationPassed, configPath, mcpValidationMessage);
        }
        catch (JsonException ex)
        {
            // Only JSON errors are turned into a result. A read error propagates to the caller.
            return (false, configPath, "Config is not valid JSON: " + ex.Message);
        }
    }

    internal static void RemoveObsoleteExecModeDeny(JsonObject root)
    {
        // The value is removed only when it is a string equal to "deny" in any casing. A missing
        // value or one of another type is left alone.
        if (OpenClawConfigSplit.GetAtPath(root, "tools.exec.mode") is JsonValue modeValue
            && modeValue.TryGetValue<string>(out var mode)
            && string.Equals(mode, "deny", StringComparison.OrdinalIgnoreCase))
        {
            OpenClawConfigSplit.RemoveAtPath(root, "tools.exec.mode");
        }
    }

    /// <summary>
    /// Verify OpenClaw has actually loaded the NorvaNo MCP config.
    /// Calls 'openclaw config get mcp.servers' and checks the result includes
    /// a 'norvano' key. Distinguishes "config file has the entry" (necessary)
    /// from "OpenClaw is reading and acting on the entry" (sufficient).
    /// </summary>
    public static async Task<bool> VerifyConfigLoadedAsync(
        OpenClawInstallMode mode = OpenClawInstallMode.Unknown,
        CancellationToken ct = default)
    {
        try
        {
            var (exitCode, output) = await OpenClawService.RunCommandAsync(
                OpenClawBinaryResolver.BuildCommand("config get mcp.servers", mode), ct).ConfigureAwait(false);
            // A nonzero exit means not loaded. On success the check is a case-insensitive
            // substring match anywhere in the output, not a key lookup.
            if (exitCode != 0) return false;
            return output.Contains("norvano", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Any failure, including cancellation, reports false rather than throwing.
            return false;
        }
    }

    private static bool DenyListContains(JsonElement denyArray, string value)
    {
        foreach (var item in denyArray.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String
                && string.Equals(item.GetString(), value, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Read existing agents.defaults from the OpenClaw config file.
    /// Falls back to the OpenClaw default when the config file is absent or
    /// has no model/models keys.
    /// </summary>
    private static Dictionary<string, object?> BuildAgentsDefaults(string configPath)
    {
        // The workspace value is always this literal, so any existing agents.defaults.workspace is
        // replaced on write.
        var defaults = new Dictionary<string, object?>
        {
            ["workspace"] = "~/.openclaw/workspace"
        };

        if (!File.Exists(configPath))
            return defaults;

        try
        {
            // IOException/UnauthorizedAccessException must be tolerated here too:
            // callers wrap in their own catch and report failure, so an uncaught
            // read error would fail the install even though it is recoverable.
            var doc = JsonNode.Parse(File.ReadAllText(configPath));
            // Only model and models are carried over from the old agents.defaults; every other key
            // under it is dropped.
            var model = doc?["agents"]?["defaults"]?["model"];
            if (model is not null)
                defaults["model"] = JsonSerializer.Deserialize<Dictionary<string, object?>>(model.ToJsonString());

            var models = doc?["agents"]?["defaults"]?["models"];
            if (models is not null)
                defaults["models"] = JsonSerializer.Deserialize<Dictionary<string, object?>>(models.ToJsonString());
        }
        catch (JsonException)
        {
            // Malformed JSON — fall through to defaults so WriteConfig can overwrite.
        }
        catch (IOException)
        {
            // Transient read failure — keep the defaults; the caller reports failure.
        }
        catch (UnauthorizedAccessException)
        {
            // ACL-denied config — same handling as an I/O failure.
        }

        return defaults;
    }

    internal static bool TryGetString(JsonElement element, string propertyName, out string value)
    {
        // Whitespace-only strings count as absent, and the out value is then empty, never null.
        if (element.TryGetProperty(propertyName, out var prop)
            && prop.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(prop.GetString()))
        {
            value = prop.GetString()!;
            return true;
        }

        value = string.Empty;
        return false;
    }

    /// <summary>
    /// Ensure ~/.openclaw/agents/main/sessions/ exists. OpenClaw's session-storage
    /// layer opens a SQLite database under that path on first run and crashes
    /// with SQLITE_CANTOPEN if the parent directory does not exist. This
    /// helper covers the path for WriteConfig and any other code path that writes the
    /// openclaw.json + needs OpenClaw's session storage to be ready.
    /// Idempotent — Directory.CreateDirectory is a no-op if the path exists.
    /// </summary>
    internal static void EnsureSessionsDirectory(string configPath)
    {
        // configPath is <user>\.openclaw\openclaw.json on the default layout, but
        // an existing install may keep its data under another directory —
        // creating the sessions dir under the enclosing .openclaw directory of
        // the config file keeps the two consistent wherever the config lives.
        string configDir = Path.GetDirectoryName(Path.GetFullPath(configPath))!;
        // The walk goes upward to the nearest ancestor named .openclaw, compared
        // case-insensitively. For example, ~/.openclaw/docker/openclaw.json puts sessions under
        // ~/.openclaw/agents/main/sessions, not under docker.
        for (string? dir = configDir; !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir))
        {
            if (Path.GetFileName(dir).Equals(".openclaw", StringComparison.OrdinalIgnoreCase))
            {
                Directory.CreateDirectory(Path.Combine(dir, "agents", "main", "sessions"));
                return;
            }
        }

        // Config placed outside any .openclaw directory (unusual): fall back to
        // the default home layout rather than silently skipping.
        string userProfile = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        Directory.CreateDirectory(Path.Combine(userProfile, ".openclaw", "agents", "main", "sessions"));
    }

    /// <summary>
    /// Ensure ~/.openclaw/exec-approvals.json exists with fail-closed defaults.
    /// OpenClaw intentionally does not honor config exec.approvals.mode=off; when no exec
    /// allowlist/approval entry matches, OpenClaw uses approvals.exec.askFallback.
    /// Idempotent and merge-preserving. This is defense-in-depth, not a replacement for
    /// the gateway deny set.
    /// </summary>
    internal static void EnsureExecApprovalsFile(string configPath)
    {
        try
        {
            string configDir = Path.GetDirectoryName(Path.GetFullPath(configPath))!;
            // Never empty in practice for a full path; this guards a root-only path.
            if (string.IsNullOrEmpty(configDir)) return;

            string approvalsPath = Path.Combine(configDir, "exec-approvals.json");
            JsonObject root;
            if (File.Exists(approvalsPath))
            {
                // A file whose root is not an object is replaced by a fresh object. Invalid JSON
                // throws and lands in the catch, so that file is left untouched.
                root = JsonNode.Parse(File.ReadAllText(approvalsPath)) as JsonObject ?? new JsonObject();
            }
            else
            {
                root = new JsonObject();
            }

            JsonObject? defaults = root["defaults"] as JsonObject;
            if (defaults is null)
            {
                defaults = new JsonObject();
                root["defaults"] = defaults;
            }

            JsonNode? askFallback = defaults["askFallback"];
            // Only a missing value or a blank string is replaced. Any other existing value,
            // including a non-string, is kept, so a user's choice survives.
            if (askFallback is null || (askFallback.GetValueKind() == JsonValueKind.String && string.IsNullOrWhiteSpace(askFallback.GetValue<string>())))
            {
                defaults["askFallback"] = "deny";
            }

            string json = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
            // The file is written to a temp path and then moved over the old one, so a reader
            // never sees a half-written approvals file.
            string temp = approvalsPath + ".tmp";
            File.WriteAllText(temp, json);
            File.Move(temp, approvalsPath, overwrite: true);
        }
        catch (Exception ex)
        {
            OpenClawConfigSnapshotStore.Logger.LogWarning(ex,
                "Failed to ensure exec-approvals.json; a missing/partial file still fails closed to deny.");
        }
    }

    public sealed record ForeignServerInfo(
        string Name,
        string CommandSummary,
        DateTimeOffset? FirstSeenAt);

    /// <summary>
    /// NorvaNo's ownership marker, stored as the <c>x-norvano</c> key inside
    /// an MCP server's entry. Its PRESENCE is the NorvaNo-owned ⇄ user-managed
    /// discriminator (see <see cref="ClassifyMcpServers"/>) — everything else in an
    /// entry may be rewritten to the user's preferences. InstanceId is the wire
    /// form of an InstallManifest's InstanceId.
    /// </summary>
    public sealed record OwnershipMarker(
        string InstanceId,
        string IntegrationId,
        DateTimeOffset InstalledAt,
        string ManifestVersion);

    /// <summary>
    /// Classify raw effective MCP server entries by presence of the
    /// NorvaNo ownership marker (<c>x-norvano</c>).
    /// Pure function — no file read. The shared primitive for
    /// GetForeignMcpServers and the other ownership checks.
    ///
    /// <para>Returns a tuple of two dictionaries partitioned by the
    /// ownership boundary: OwnedEntries (entries carrying the marker)
    /// and NonOwnedEntries (everything else). Values are the live
    /// JsonNode references from the input — callers that need to
    /// mutate should DeepClone first.</para>
    /// </summary>
    public static (
        Dictionary<string, JsonNode?> OwnedEntries,
        Dictionary<string, JsonNode?> NonOwnedEntries)
        ClassifyMcpServers(JsonObject serversNode)
    {
        // Null values are skipped below and land in neither partition.
        ArgumentNullException.ThrowIfNull(serversNode);

        var owned = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
        var nonOwned = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);

        foreach (var kv in serversNode)
        {
            if (kv.Value is null) continue;
            // Ownership needs the marker's owned flag to be boolean true. An entry with a marker
            // whose flag is false or missing counts as foreign.
            if (IsOwnedMarker(kv.Value))
            {
                owned[kv.Key] = kv.Value;
            }
            else
            {
                nonOwned[kv.Key] = kv.Value;
            }
        }

        return (owned, nonOwned);
    }

    /// <summary>
    /// Return all non-owned MCP server entries.
    /// This includes built-in gateway MCP servers and user-managed custom entries.
    /// First-seen timestamps are persisted under
    /// data/setup/foreign-entries-seen.json.
    /// </summary>
    public static IReadOnlyDictionary<string, ForeignServerInfo> GetForeignMcpServers(
        OpenClawInstallMode? mode = null)
    {
        var effectiveMode = mode ?? OpenClawInstallDetector.DetectInstallMode();
        var configPath = FindConfigPath(effectiveMode);
        var result = new Dictionary<string, ForeignServerInfo>(StringComparer.Ordinal);

        if (configPath == null || !File.Exists(configPath))
        {
            return result;
        }

        JsonObject? serversNode;
        try
        {
            // Only JSON errors are caught; an I/O error reading the config propagates to the
            // caller.
            var doc = JsonNode.Parse(File.ReadAllText(configPath)) as JsonObject;
            serversNode = doc?["mcp"]?["servers"] as JsonObject;
        }
        catch (JsonException)
        {
            return result;
        }

        if (serversNode is null)
        {
            return result;
        }

        var (_, foreign) = ClassifyMcpServers(serversNode);

        var seenMap = LoadForeignSeenMap();
        var now = DateTimeOffset.UtcNow;
        var updated = false;

        foreach (var (name, foreignNode) in foreign)
        {
            // A first-seen time is assigned only once per name and never refreshed. Names that
            // have vanished are also never pruned, so the map only grows.
            if (!seenMap.TryGetValue(name, out var firstSeen))
            {
                firstSeen = now;
                seenMap[name] = firstSeen;
                updated = true;
            }

            result[name] = new ForeignServerInfo(
                Name: name,
                CommandSummary: SummarizeCommand(foreignNode as JsonObject),
                FirstSeenAt: firstSeen);
        }

        // The seen map is written only when a new name appeared, so a plain read does no disk
        // write.
        if (updated)
        {
            SaveForeignSeenMap(seenMap);
        }

        return result;
    }

    /// <summary>
    /// Return true when a non-owned entry already exists with the given server name.
    /// </summary>
    public static bool WouldCollide(string desiredName, OpenClawInstallMode? mode = null)
    {
        // This only looks at foreign entries. An owned entry with the same name is not a
        // collision, and in that case AddOrUpdate updates it.
        ArgumentException.ThrowIfNullOrWhiteSpace(desiredName);
        var foreign = GetForeignMcpServers(mode);
        return foreign.ContainsKey(desiredName);
    }

    /// <summary>
    /// Pre-write snapshot. Called ONLY from inside the config-file lock,
    /// immediately before a write that would replace the on-disk file. Three rules:
    ///   1. Capture iff the on-disk file exists AND parses to an object.
    ///      Absent file → no snapshot (first install); malformed file → NO
    ///      snapshot, write proceeds.
    ///   2. The snapshot source is the USER-CANONICAL view
    ///      (OpenClawConfigSplit.ExtractUserConfig), never the raw effective file.
    ///   3. Best-effort: a store fault logs a warning and the write proceeds.
    /// </summary>
    private static void CaptureUserConfigSnapshot(string configPath, string snapshotTrigger, OpenClawInstallMode installMode)
    {
        try
        {
            // No file means a first install, so there is nothing to restore and no snapshot is
            // taken.
            if (!File.Exists(configPath))
            {
                return;
            }

            var node = JsonNode.Parse(File.ReadAllText(configPath)) as JsonObject;
            if (node is null)
            {
                return; // malformed → no snapshot; let the write path report it
            }

            JsonObject userCfg = OpenClawConfigSplit.ExtractUserConfig(node);

            string? version = null;
            // A version lookup failure leaves the version null rather than dropping the snapshot.
            try { version = OpenClawSchemaCache.GetInstalledOpenClawVersion(installMode); }
            catch { }

            // Only the user-canonical subset is stored, so a snapshot cannot restore keys that
            // ExtractUserConfig strips.
            OpenClawConfigSnapshotStore.Save(snapshotTrigger, null, userCfg, version);
        }
        catch (Exception ex)
        {
            OpenClawConfigSnapshotStore.Logger.LogWarning(ex,
                "OpenClaw config snapshot capture failed for trigger {Trigger}; proceeding with the write.",
                snapshotTrigger);
        }
    }

    /// <summary>Pre-write snapshot + atomic temp-file rename, under the config-file lock.</summary>
    private static void SnapshotThenWrite(string configPath, string newJson, string snapshotTrigger, OpenClawInstallMode installMode)
    {
        // The snapshot comes first, while the old file is still on disk. A snapshot failure is
        // logged and the write goes ahead.
        CaptureUserConfigSnapshot(configPath, snapshotTrigger, installMode);
        string tempPath = configPath + ".tmp";
        // A fixed temp name is only safe because every caller holds the lock. Two unlocked writers
        // would share one .tmp file.
        File.WriteAllText(tempPath, newJson);
        // Move with overwrite replaces the file in one step, so readers see the old or the new
        // file, never a partial one.
        File.Move(tempPath, configPath, overwrite: true);
    }

    /// <summary>
    /// Add a new NorvaNo-owned MCP gateway entry, or update an existing
    /// NorvaNo-owned entry under the same server name.
    /// </summary>
    /// <remarks>
    /// Ownership boundary: each owned entry carries an `x-norvano`
    /// ownership marker. We will modify entries IFF that marker is present.
    /// Foreign entries (the same server name with no marker) are never
    /// overwritten.
    /// </remarks>
    public static (bool Success, string? Error) AddOrUpdateOwnedMcpServer(
        string serverName,
        JsonObject serverConfig,
        OwnershipMarker marker,
        OpenClawInstallMode? mode = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serverName);
        ArgumentNullException.ThrowIfNull(serverConfig);
        ArgumentNullException.ThrowIfNull(marker);

        // Write serialization: Settings, uninstall and the integrity
        // checker all perform a read-whole-file → WriteIndented →
        // temp+Move(overwrite) cycle on the same path. Without this lock a
        // second thread reads a half-written file and throws JsonException.
        // The lock spans read → reconcile → WriteAllText → File.Move.
        lock (_configFileLock)
        {
            var effectiveMode = mode ?? OpenClawInstallDetector.DetectInstallMode();
            var configPath = FindConfigPath(effectiveMode);

            if (configPath == null || !File.Exists(configPath))
            {
                return (false, "OpenClaw config file not found.");
            }

            try
            {
                var json = File.ReadAllText(configPath);
                var doc = JsonNode.Parse(json) as JsonObject;
                // A root that parses but is not an object returns here, without a write and
                // without a snapshot.
                if (doc is null) return (false, "Config root is not a JSON object.");

                var mcp = doc["mcp"] as JsonObject;
                if (mcp is null)
                {
                    mcp = new JsonObject();
                    doc["mcp"] = mcp;
                }

                var servers = mcp["servers"] as JsonObject;
                if (servers is null)
                {
                    servers = new JsonObject();
                    mcp["servers"] = servers;
                }

                JsonNode? existing = servers[serverName];
                if (existing is not null)
                {
                    // A foreign entry blocks the write. A missing entry is treated as an add.
                    if (!IsOwnedMarker(existing))
                    {
                        return (false, $"MCP server '{serverName}' exists and is not owned by NorvaNo.");
                    }
                }

                // The caller's object is cloned, so the caller keeps its own tree and it is never
                // attached to this document.
                var newEntry = (JsonObject)serverConfig.DeepClone();

                // Idempotency: strip any prior marker before attaching the new one.
                if (newEntry[OwnershipMarkerKey] != null)
                {
                    newEntry.Remove(OwnershipMarkerKey);
                }

                // The marker given by the caller always wins over any marker inside serverConfig.
                newEntry[OwnershipMarkerKey] = BuildOwnershipMarkerNode(marker);

                // Detaching first means the new node always takes the slot, even when one is
                // already stored there.
                if (servers[serverName] != null) servers.Remove(serverName);
                servers[serverName] = newEntry;

                // Snapshot the pre-change config, then write — the
                // whole cycle under the same lock. pre-write:install.
                SnapshotThenWrite(
                    configPath,
                    doc.ToJsonString(new JsonSerializerOptions { WriteIndented = true }),
                    "pre-write:install",
                    effectiveMode);
                return (true, null);
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }
    }

    /// <summary>
    /// Mutate an existing NorvaNo-owned MCP entry through the public
    /// ownership-aware façade. The callback receives only the owned server
    /// object; ownership validation happens inside this method.
    /// </summary>
    public static (bool Success, string? Error) ModifyOwnedMcpServer(
        string serverName,
        Func<JsonObject, OwnershipMarker, OwnershipMarker> mutator,
        OpenClawInstallMode? mode = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serverName);
        ArgumentNullException.ThrowIfNull(mutator);

        lock (_configFileLock)
        {
            var effectiveMode = mode ?? OpenClawInstallDetector.DetectInstallMode();
            var configPath = FindConfigPath(effectiveMode);

            if (configPath == null || !File.Exists(configPath))
            {
                return (false, "OpenClaw config file not found.");
            }

            try
            {
                var doc = JsonNode.Parse(File.ReadAllText(configPath)) as JsonObject;
                if (doc is null)
                {
                    return (false, "Config root is not a JSON object.");
                }

                // The target must be an owned object. A non-object or foreign entry is refused
                // before the mutator runs.
                if (doc["mcp"]?["servers"] is not JsonObject servers
                    || servers[serverName] is not JsonObject existing
                    || !IsOwnedMarker(existing))
                {
                    return (false, $"MCP server '{serverName}' is missing or not owned by NorvaNo.");
                }

                // Owned means only that owned is true. An owned entry with an incomplete marker
                // throws here, and the catch below reports it.
                var current = ReadOwnershipMarker(existing)
                    ?? throw new InvalidOperationException($"Owned entry '{serverName}' has no parseable ownership marker.");

                // The mutator edits the live entry in place. Returning null keeps the current
                // marker, and an exception from the mutator aborts with nothing written.
                var replacement = mutator(existing, current) ?? current;

                if (existing[OwnershipMarkerKey] != null)
                {
                    existing.Remove(OwnershipMarkerKey);
                }

                // The marker is always rewritten from the record, so any edits the mutator made
                // directly to the x-norvano object are discarded.
                existing[OwnershipMarkerKey] = BuildOwnershipMarkerNode(replacement);

                // Snapshot the pre-change config, then write — ALL
                // under this lock, so no second writer can land between.
                // pre-write:managed (model/endpoints/managedConfig changes).
                SnapshotThenWrite(
                    configPath,
                    doc.ToJsonString(new JsonSerializerOptions { WriteIndented = true }),
                    "pre-write:managed",
                    effectiveMode);
                return (true, null);
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }
    }

    /// <summary>
    /// Resolve the OpenClaw config file path for the Settings window. The
    /// returned path may not exist yet (default path for the install mode).
    /// </summary>
    public static string? ResolveEditorConfigPath(OpenClawInstallMode? mode = null)
    {
        return ResolveEffectiveConfigPath(mode ?? OpenClawInstallDetector.DetectInstallMode());
    }

    /// <summary>
    /// Read and parse the live gateway config.
    /// Returns false when the file is absent or unparseable. No lock — readers
    /// may observe a concurrent atomic replace; the temp+File.Move write path
    /// means readers see the old or the new file, never a torn one. Centralises
    /// the read/parse half of the per-tab loaders.
    /// </summary>
    public static bool TryReadLiveConfig(out JsonObject? root, OpenClawInstallMode? mode = null)
    {
        root = null;
        var effectiveMode = mode ?? OpenClawInstallDetector.DetectInstallMode();
        var path = ResolveEffectiveConfigPath(effectiveMode);
        // The path may be the mode's default and not exist yet; that is reported as false, not as
        // an error.
        if (!File.Exists(path)) return false;
        try
        {
            root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
            return root is not null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static string ResolveEffectiveConfigPath(OpenClawInstallMode installMode)
    {
        // The explicit config-path override used by tests (ConfigPathOverride)
        // wins; otherwise the existing config, otherwise the default path for
        // the mode. This method only RESOLVES — it must not create the file or
        // directories just to name a path; the write path
        // (WriteFullConfigUnderLock) creates what it needs.
        return ConfigPathOverride ?? FindConfigPath(installMode) ?? GetDefaultConfigPath(installMode);
    }

    /// <summary>
    /// Acquire the config-file lock, read the live config (or start from an
    /// empty tree when the file does not exist yet), apply the transform and
    /// write its result with a pre-write snapshot. All full-tree writers route
    /// here so the lock + snapshot contract cannot be forgotten. A missing
    /// directory is created only when something is actually written.
    /// </summary>
    /// <param name="transform">
    /// Receives the parsed config root; returns the edited tree to write, or
    /// null to write nothing (the result is then (false, null)). Throwing
    /// aborts before anything is written.
    /// </param>
    public static (bool Success, string? Error) WriteFullConfigUnderLock(Func<JsonObject, JsonObject?> transform, string snapshotTrigger, OpenClawInstallMode? mode = null)
    {
        ArgumentNullException.ThrowIfNull(transform);
        ArgumentException.ThrowIfNullOrWhiteSpace(snapshotTrigger);

        lock (_configFileLock)
        {
            var effectiveMode = mode ?? OpenClawInstallDetector.DetectInstallMode();
            var configPath = ResolveEffectiveConfigPath(effectiveMode);

            JsonObject effectiveRoot;
            if (File.Exists(configPath))
            {
                string rawJson;
                try
                {
                    rawJson = File.ReadAllText(configPath);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    return (false, "Failed to read config: " + ex.Message);
                }

                try
                {
                    // A root that parses but is not an object is reported with the same message as
                    // invalid JSON, and nothing is written.
                    effectiveRoot = JsonNode.Parse(rawJson) as JsonObject
                        ?? throw new JsonException("Config root is not a JSON object.");
                }
                catch (JsonException ex)
                {
                    return (false, "Live config is not valid JSON: " + ex.Message);
                }
            }
            else
            {
                // No config yet (pre-OpenClaw): let the transform start from an
                // empty tree. The file/dir get created LAZILY at write time only.
                effectiveRoot = new JsonObject();
            }

            // The transform runs inside the lock, so it must not block on another writer of this
            // file or await.
            var editedEffective = transform(effectiveRoot);
            if (editedEffective is null)
            {
                // A null transform result writes nothing and takes no snapshot. It also carries no
                // error message, so callers must read (false, null) as declined, not as failed.
                return (false, null);
            }

            try
            {
                string? configDir = Path.GetDirectoryName(configPath);
                if (!string.IsNullOrEmpty(configDir))
                {
                    Directory.CreateDirectory(configDir);
                }

                string newJson = editedEffective.ToJsonString(new JsonSerializerOptions { WriteIndented = true });

                SnapshotThenWrite(configPath, newJson, snapshotTrigger, effectiveMode);
                return (true, null);
            }
            catch (Exception ex)
            {
                return (false, "Failed to write config: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Closed set of outcomes for RemoveOwnedMcpServer. NotFound also covers a missing config file;
    /// OwnershipMismatch covers both a foreign entry and a different instance_id.
    /// </summary>
    public abstract record RemoveOwnedResult
    {
        public sealed record Success : RemoveOwnedResult;

        public sealed record NotFound : RemoveOwnedResult;

        public sealed record OwnershipMismatch(string Message) : RemoveOwnedResult;

        public sealed record WriteError(string Message) : RemoveOwnedResult;
    }

    /// <summary>
    /// Remove a NorvaNo-owned MCP entry from the OpenClaw config.
    /// Refuses to remove an entry that's present but not owned by NorvaNo
    /// (the user's hand-written entry should never be silently deleted just
    /// because its key collided with our installer's choice).
    /// </summary>
    public static RemoveOwnedResult RemoveOwnedMcpServer(
        string serverName,
        string expectedInstanceId,
        OpenClawInstallMode? mode = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serverName);
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedInstanceId);

        lock (_configFileLock)
        {
            var effectiveMode = mode ?? OpenClawInstallDetector.DetectInstallMode();
            var configPath = FindConfigPath(effectiveMode);
            if (configPath == null || !File.Exists(configPath))
            {
                return new RemoveOwnedResult.NotFound();
            }

            try
            {
                var json = File.ReadAllText(configPath);
                var doc = JsonNode.Parse(json) as JsonObject;
                if (doc is null)
                {
                    return new RemoveOwnedResult.WriteError("Config root is not a JSON object.");
                }

                // A missing mcp section, servers object or entry all mean NotFound, and nothing is
                // written.
                if (doc["mcp"] is not JsonObject mcp
                    || mcp["servers"] is not JsonObject servers
                    || servers[serverName] is not JsonNode existing)
                {
                    return new RemoveOwnedResult.NotFound();
                }

                if (!IsOwnedMarker(existing))
                {
                    return new RemoveOwnedResult.OwnershipMismatch(
                        $"MCP server '{serverName}' exists but has no NorvaNo ownership marker.");
                }

                // The marker's instance_id must match exactly, so one install can't remove an
                // entry owned by another. A non-string instance_id throws and is reported as a
                // WriteError.
                var ownedId = existing[OwnershipMarkerKey]?["instance_id"]?.GetValue<string>();
                if (!string.Equals(ownedId, expectedInstanceId, StringComparison.Ordinal))
                {
                    return new RemoveOwnedResult.OwnershipMismatch(
                        $"MCP server '{serverName}' ownership marker references a different install (expected instance_id '{expectedInstanceId}', found '{ownedId}').");
                }

                // Only the entry is removed. An empty servers object and the mcp section stay in
                // the file.
                servers.Remove(serverName);

                // Snapshot the pre-change config, then write — under
                // the same lock; snapshot trigger pre-write:uninstall.
                SnapshotThenWrite(
                    configPath,
                    doc.ToJsonString(new JsonSerializerOptions { WriteIndented = true }),
                    "pre-write:uninstall",
                    effectiveMode);
                return new RemoveOwnedResult.Success();
            }
            catch (Exception ex)
            {
                return new RemoveOwnedResult.WriteError(ex.Message);
            }
        }
    }

    public static JsonObject? GetOwnedMcpServerEntry(string serverName, OpenClawInstallMode? mode = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serverName);

        var effectiveMode = mode ?? OpenClawInstallDetector.DetectInstallMode();
        var configPath = FindConfigPath(effectiveMode);
        if (configPath == null || !File.Exists(configPath))
        {
            return null;
        }

        try
        {
            var doc = JsonNode.Parse(File.ReadAllText(configPath)) as JsonObject;
            if (doc is null)
            {
                return null;
            }

            var servers = doc["mcp"]?["servers"] as JsonObject;
            var entry = servers?[serverName] as JsonObject;
            if (servers is null || entry is null)
            {
                return null;
            }

            if (!IsOwnedMarker(entry))
            {
                return null;
            }

            // A clone is returned, so edits by the caller never reach the parsed document. Writes
            // must go through ModifyOwnedMcpServer.
            return (JsonObject)entry.DeepClone();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Find an owned MCP gateway entry by its NorvaNo InstanceId.
    /// Returns the wire-key at which it was found, or null if not present.
    /// </summary>
    public static string? FindServerNameByInstanceId(string instanceId, OpenClawInstallMode? mode = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(instanceId);

        var effectiveMode = mode ?? OpenClawInstallDetector.DetectInstallMode();
        var configPath = FindConfigPath(effectiveMode);
        if (configPath == null || !File.Exists(configPath)) return null;

        try
        {
            var doc = JsonNode.Parse(File.ReadAllText(configPath)) as JsonObject;
            var servers = doc?["mcp"]?["servers"] as JsonObject;
            if (servers is null) return null;

            // Returns the first owned key with a matching instance_id in document order.
            // Duplicates beyond it are not reported.
            foreach (var kv in servers)
            {
                if (kv.Value is null || !IsOwnedMarker(kv.Value)) continue;
                // A non-string instance_id throws InvalidOperationException, which the
                // JsonException catch below does not handle.
                var entryInstanceId = kv.Value[OwnershipMarkerKey]?["instance_id"]?.GetValue<string>();
                if (string.Equals(entryInstanceId, instanceId, StringComparison.Ordinal))
                {
                    return kv.Key;
                }
            }
        }
        catch (JsonException) { /* malformed config - treat as no match */ }

        return null;
    }

    private static bool IsOwnedMarker(JsonNode entry)
    {
        if (entry is not JsonObject entryObj) return false;
        if (entryObj[OwnershipMarkerKey] is not JsonObject marker) return false;
        var ownedNode = marker["owned"];
        if (ownedNode is null) return false;
        // A non-boolean owned value, for example the string "true", counts as not owned rather
        // than throwing.
        try { return ownedNode.GetValue<bool>(); } catch { return false; }
    }

    internal static JsonObject BuildSystemBridgeOwnershipMarker()
        => BuildOwnershipMarker(SystemBridgeInstanceId, SystemBridgeIntegrationId, "1.0.0");

    private static JsonObject BuildOwnershipMarker(string instanceId, string integrationId, string manifestVersion)
        => BuildOwnershipMarkerNode(new OwnershipMarker(instanceId, integrationId, DateTimeOffset.UtcNow, manifestVersion));

    private static JsonObject BuildOwnershipMarkerNode(OwnershipMarker marker)
        => new()
        {
            ["owned"] = true,
            ["instance_id"] = marker.InstanceId,
            ["integration_id"] = marker.IntegrationId,
            ["installed_at"] = marker.InstalledAt.ToString("O"),
            ["manifest_version"] = marker.ManifestVersion,
        };

    private static OwnershipMarker? ReadOwnershipMarker(JsonObject entry)
    {
        if (entry[OwnershipMarkerKey] is not JsonObject markerObj) return null;
        try
        {
            var instanceId = markerObj["instance_id"]?.GetValue<string>();
            var integrationId = markerObj["integration_id"]?.GetValue<string>();
            var manifestVersion = markerObj["manifest_version"]?.GetValue<string>();
            var raw = markerObj["installed_at"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(instanceId)
                || string.IsNullOrWhiteSpace(integrationId)
                || string.IsNullOrWhiteSpace(manifestVersion)
                || string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            // Parsed with the current culture. The "O" strings written here parse back under any
            // culture.
            if (!DateTimeOffset.TryParse(raw, out var parsed))
            {
                return null;
            }

            return new OwnershipMarker(instanceId, integrationId, parsed, manifestVersion);
        }
        catch { return null; }
    }

    private static string SummarizeCommand(JsonObject? entry)
    {
        if (entry is null) return "";

        // A url entry is summarized by the URL alone. Command and args are used only when there is
        // no string url.
        if (entry["url"] is JsonValue urlValue && urlValue.TryGetValue<string>(out var url))
            return url;

        // A non-string command throws out of GetForeignMcpServers, since only JSON parse errors
        // are caught there.
        var command = entry["command"]?.GetValue<string>() ?? "";
        var args = entry["args"] as JsonArray;

        var argsSummary = "";
        if (args is not null && args.Count > 0)
        {
            var firstThree = new List<string>();
            foreach (var a in args)
            {
                if (a is null) continue;
                try
                {
                    firstThree.Add(a.GetValue<string>());
                }
                catch
                {
                    // A non-string argument is shown in its raw JSON form, for example 5 or
                    // {"a":1}.
                    firstThree.Add(a.ToJsonString());
                }
                if (firstThree.Count >= 3) break;
            }
            argsSummary = " " + string.Join(" ", firstThree);
            if (args.Count > 3) argsSummary += " …";
        }

        var preview = (command + argsSummary).Trim();
        // The preview is capped at 120 characters. For example, a 200-character command becomes
        // the first 117 characters plus "...".
        return preview.Length > 120 ? preview[..117] + "..." : preview;
    }

    private const string ForeignSeenFileRelativePath = "setup/foreign-entries-seen.json";

    private static string GetForeignSeenPath()
        => Path.Combine(OpenClawService.GetNorvaNoDataDirectory(), ForeignSeenFileRelativePath.Replace('/', Path.DirectorySeparatorChar));

    private static Dictionary<string, DateTimeOffset> LoadForeignSeenMap()
    {
        var path = GetForeignSeenPath();
        var map = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);

        if (!File.Exists(path))
        {
            return map;
        }

        try
        {
            var doc = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
            if (doc?["seen"] is not JsonObject seenObj)
            {
                return map;
            }

            foreach (var kv in seenObj)
            {
                if (kv.Value is null) continue;
                try
                {
                    // A non-string timestamp throws from GetValue and is skipped by the inner
                    // catch; an unparseable string is skipped too.
                    if (DateTimeOffset.TryParse(kv.Value.GetValue<string>(), out var ts))
                    {
                        map[kv.Key] = ts;
                    }
                }
                catch
                {
                    // Skip malformed entries
                }
            }
        }
        catch (JsonException)
        {
            // Treat malformed seen-map as empty; future reads will rebuild it.
        }
        catch (IOException)
        {
            // Same - best-effort observation only.
        }

        return map;
    }

    private static void SaveForeignSeenMap(Dictionary<string, DateTimeOffset> map)
    {
        var path = GetForeignSeenPath();
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
        {
            // Failures creating the directory are outside the try, so they propagate to
            // GetForeignMcpServers.
            Directory.CreateDirectory(dir);
        }

        var seenObj = new JsonObject();
        foreach (var (name, ts) in map)
        {
            seenObj[name] = ts.ToString("O");
        }

        var docObj = new JsonObject { ["seen"] = seenObj };
        var tmpPath = path + ".tmp";

        try
        {
            File.WriteAllText(tmpPath, docObj.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            // Only IOException is caught. An access-denied failure propagates to the caller.
            File.Move(tmpPath, path, overwrite: true);
        }
        catch (IOException)
        {
            // Best-effort persistence - if this fails, the seen-map will be
            // recomputed from current time on the next read, which means the
            // existing entries briefly look newly-discovered but no harm done.
            try
            {
                if (File.Exists(tmpPath)) File.Delete(tmpPath);
            }
            catch { }
        }
    }
}
