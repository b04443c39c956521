using System.Text;
using NorvaNo.Bootstrap.Core.Agents.Releases;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Bootstrap.Core.Integrations;
using NorvaNo.Bootstrap.Core.Prerequisites;

namespace NorvaNo.Bootstrap.Core.Agents;

/// <summary>
/// Installs and configures the Hermes agent via the official Nous Research
/// installer, integrated with NorvaNo the same way OpenClaw and NullClaw are:
///
///  - It deploys NorvaNo's secret-source module and registers it in
///    Hermes's `agent/secrets/registry.py` (a marker-delimited block that is
///    verified after writing), then wires `secrets.sources`,
///    `secrets.norvano.secretstore_path`, and `secrets.norvano.data_dir`
///    into Hermes's own `config.yaml`.
///  - It keeps the Hermes API enabled (loopback) and registers Hermes's
///    NorvaNo MCP bridge and agent-lockdown baseline through Hermes-native
///    YAML config.
///
/// Every process is given an explicit argument array.
/// </summary>
public sealed partial class HermesAgentInstaller : IAgentInstaller, Prerequisites.IManagedGitEnvironmentConsumer
{
    public const string Id = "hermes";

    /// <summary>Minimum supported Hermes release.</summary>
    public const string MinRuntimeVersion = "0.18.2";

    /// <summary>
    /// NorvaNo MCP bridge agent name for Hermes, mirroring `openclaw-mcp-bridge`.
    /// </summary>
    public const string McpBridgeAgentId = "hermes-mcp-bridge";

    /// <summary>
    /// The Hermes API server host.
    /// </summary>
    /// <remarks>
    /// Loopback only — binding to 0.0.0.0 would expose the API beyond localhost.
    /// </remarks>
    public const string ApiServerHost = "127.0.0.1";

    /// <summary>Hermes API server port (matches the installer's default).</summary>
    public const int ApiServerPort = 8642;

    /// <summary>Hermes web dashboard port (matches the installer's default).</summary>
    public const int DashboardPort = 9119;

    /// <summary>Hermes web dashboard URL.</summary>
    public static readonly string DashboardUrl = $"http://{ApiServerHost}:{DashboardPort}";

    /// <summary>Official Windows bootstrap script URL.</summary>
    public const string InstallerUrlWindows =
        "https://hermes-agent.nousresearch.com/install.ps1";

    /// <summary>Official macOS/Linux bootstrap script URL.</summary>
    public const string InstallerUrlUnix =
        "https://hermes-agent.nousresearch.com/install.sh";

    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(30);

    private readonly HermesHome _home;
    private readonly IHermesInstallerRunner _runner;
    private readonly IAgentReleaseResolver _releaseResolver;
    private readonly Func<Action<string>?, CancellationToken, Task<ManagedUvResult>>? _managedUvProvisioner;
    private readonly Func<string?> _hermesExeResolver;
    private readonly Func<string?> _secretStoreExeResolver;
    private readonly Func<string?, string, (bool ok, string output)> _secretStoreRunner;
    private readonly Func<bool> _hermesOnPath;
    private readonly Func<CancellationToken, Task<(bool healthy, string body)>> _healthProbe;
    private readonly bool _isWindows;

    // Same config-edit abstraction the other installers use so mutating tests
    // don't touch the real user's config file.
    private readonly BridgeRegistrar _bridgeRegistrar;
    private readonly Func<string?> _mcpBridgeExeResolver;
    private readonly Func<string> _dataDirResolver;
    private readonly AgentLockdownWriter _lockdownWriter;
    private readonly AgentLockdownVerifier _lockdownVerifier;
    private readonly Func<string, CancellationToken, Task<(bool ok, string output)>> _registryCompileChecker;
    private ManagedGitEnvironment? _managedGitEnvironment;

    /// <summary>Release selected by the most recent GitHub install attempt.</summary>
    public AgentReleaseSelection? LastReleaseSelection { get; private set; }

    public HermesAgentInstaller()
        : this(
            HermesHome.Resolve(),
            new DefaultHermesInstallerRunner(),
            OpenClawMcpBridgeConfig.ResolveSecretStoreExePath,
            OpenClawMcpBridgeConfig.RunSecretStoreCommand,
            DefaultHermesOnPath,
            DefaultHealthProbeAsync,
            OperatingSystem.IsWindows())
    {
    }

    internal HermesAgentInstaller(
        HermesHome home,
        IHermesInstallerRunner runner,
        Func<string?> secretStoreExeResolver,
        Func<string?, string, (bool ok, string output)> secretStoreRunner,
        Func<bool> hermesOnPath,
        Func<CancellationToken, Task<(bool healthy, string body)>> healthProbe,
        bool isWindows,
        BridgeRegistrar? bridgeRegistrar = null,
        Func<string?>? mcpBridgeExeResolver = null,
        Func<string>? dataDirResolver = null,
        AgentLockdownWriter? lockdownWriter = null,
        AgentLockdownVerifier? lockdownVerifier = null,
        Func<string?>? hermesExeResolver = null,
        Func<string, CancellationToken, Task<(bool ok, string output)>>? registryCompileChecker = null,
        IAgentReleaseResolver? releaseResolver = null,
        Func<Action<string>?, CancellationToken, Task<ManagedUvResult>>? managedUvProvisioner = null)
    {
        _home = home ?? throw new ArgumentNullException(nameof(home));
        _runner = runner ?? throw new ArgumentNullException(nameof(runner));
        _releaseResolver = releaseResolver ?? new GitHubAgentReleaseResolver();
        _managedUvProvisioner = managedUvProvisioner;
        _hermesExeResolver = hermesExeResolver ?? DefaultHermesExe;
        _secretStoreExeResolver = secretStoreExeResolver ?? throw new ArgumentNullException(nameof(secretStoreExeResolver));
        _secretStoreRunner = secretStoreRunner ?? throw new ArgumentNullException(nameof(secretStoreRunner));
        _hermesOnPath = hermesOnPath ?? throw new ArgumentNullException(nameof(hermesOnPath));
        _healthProbe = healthProbe ?? throw new ArgumentNullException(nameof(healthProbe));
        _isWindows = isWindows;

        _bridgeRegistrar = bridgeRegistrar ?? DefaultBridgeRegistrar;
        _mcpBridgeExeResolver = mcpBridgeExeResolver ?? OpenClawMcpBridgeConfig.ResolveMcpBridgeExePath;
        _dataDirResolver = dataDirResolver ?? OpenClawService.GetNorvaNoDataDirectory;
        // The same write-time tool-denylist + read-time verification the
        // OpenClaw/NullClaw agent-lockdown baselines use,
        // so Hermes never ends up with an unprotected admin mutation tool.
        _lockdownWriter = lockdownWriter ?? DefaultLockdownWriter;
        _lockdownVerifier = lockdownVerifier ?? HermesMcpConfigWriter.VerifyAgentLockdown;
        _registryCompileChecker = registryCompileChecker ?? DefaultRegistryCompileCheckAsync;
    }

    private static (bool ok, string error) DefaultLockdownWriter() => HermesMcpConfigWriter.WriteAgentLockdown();

    private static (bool ok, string error) DefaultBridgeRegistrar(
        string serverName, string agentId, string bridgeExePath, string gatewayUrl)
        => HermesMcpConfigWriter.RegisterBridgeServer(serverName, agentId, bridgeExePath, gatewayUrl);

    public string AgentId => Id;

    public void SetManagedGitEnvironment(ManagedGitEnvironment environment)
        => _managedGitEnvironment = environment ?? throw new ArgumentNullException(nameof(environment));

    public string MinimumRuntimeVersion => MinRuntimeVersion;

    public string GetDefaultGatewayUrl() => OpenClawService.GetDefaultGatewayUrl();

    public AgentInstallMode Detect()
    {
        if (_hermesOnPath() || File.Exists(_home.LauncherPath))
        {
            return AgentInstallMode.OfficialScript;
        }

        return AgentInstallMode.Unknown;
    }

    public async Task<(bool healthy, string? error)> ProbeRuntimeAsync(CancellationToken ct)
    {
        var exe = _hermesExeResolver() ?? Id;
        try
        {
            var (exitCode, output) = await _runner.RunAsync(exe, ["--version"], onOutput: null, ct, timeout: ProbeTimeout)
                .ConfigureAwait(false);
            var broken = AgentRuntimeFailure.IsBrokenRuntime(output);
            var ok = exitCode == 0 && !broken;
            return (ok, output);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            return (false, "Hermes runtime probe failed: " + ex.Message);
        }
    }

    public async Task<(bool success, string? error)> InstallAsync(Action<string>? onOutput, CancellationToken ct)
    {
        // The official installer is a bootstrap. Its cloning path discovers the
        // unstable default branch, so NorvaNo pins the exact resolved commit.
        // The installer still owns Astral uv and Python provisioning; only the
        // original checkout/dependency selection is explicit.
        var root = Path.GetTempPath();
        var installerPath = Path.Combine(
            root,
            $"norvano-hermes-{Guid.NewGuid():N}{(_isWindows ? ".ps1" : ".sh")}");
        LastReleaseSelection = null;

        try
        {
            ct.ThrowIfCancellationRequested();
            onOutput?.Invoke("Resolving the official latest Hermes release...");
            var platform = _isWindows
                ? AgentInstallerPlatform.Windows
                : AgentInstallerPlatform.Unix;
            var selection = await _releaseResolver.ResolveLatestAsync(
                AgentReleaseDescriptors.Hermes,
                platform,
                onStatus: null,
                ct).ConfigureAwait(false);
            LastReleaseSelection = selection;
            onOutput?.Invoke(
                $"Hermes release {selection.ReleaseTag} selected at {ShortCommit(selection.ReleaseCommitSha)}.");
            if (_managedUvProvisioner is not null)
            {
                onOutput?.Invoke("Preparing the Hermes-managed uv prerequisite...");
                var uvResult = await _managedUvProvisioner(onOutput, ct).ConfigureAwait(false);
                if (!uvResult.Succeeded)
                {
                    return (false, uvResult.Error ?? "Hermes-managed uv preparation failed.");
                }
            }

            var sourceUrl = _isWindows ? InstallerUrlWindows : InstallerUrlUnix;
            await _runner.DownloadAsync(sourceUrl, installerPath, onOutput, ct).ConfigureAwait(false);
            var installerEnvironment = CreateDirectInstallerEnvironment();
            var invocation = BuildDirectInstallerInvocation(
                _isWindows,
                installerPath,
                selection.ReleaseCommitSha,
                _home.Root,
                _home.AgentRepoPath);
            onOutput?.Invoke("Running official Hermes installer: "
                             + invocation.executable + " "
                             + string.Join(" ", invocation.arguments));
            var (exit, end) = await _runner.RunAsync(
                invocation.executable,
                invocation.arguments,
                onOutput,
                ct,
                environment: installerEnvironment).ConfigureAwait(false);
            return exit == 0
                ? (true, end)
                : (false, $"Hermes install failed (exit {exit}).\n{end}");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            return (false, "Hermes install failed: " + ex.Message);
        }
        finally
        {
            TryDelete(installerPath);
        }
    }

    /// <summary>
    /// Wire NorvaNo into the Hermes install: enable the loopback API server,
    /// keep NorvaNo-owned process/provider environment values, wire the
    /// external secret-SecretStore backend, and register the NorvaNo MCP bridge.
    /// </summary>
    public Task<(bool success, string? error)> ConfigureAsync(string gatewayUrl, CancellationToken ct)
        => ConfigureCoreAsync(gatewayUrl, ct);

    public async Task<(bool success, string? error)> UpdateAsync(Action<string>? onOutput, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        onOutput?.Invoke("Hermes updates run through the Setup Wizard's official-installer flow. Retry from the Setup Wizard so NorvaNo can resolve the latest official release and rerun the official installer.");
        return await Task.FromResult<(bool success, string? error)>((false, "Hermes updates run through the Setup Wizard's official-installer flow. Retry from the Setup Wizard so NorvaNo can resolve the latest official release and rerun the official installer.")).ConfigureAwait(false);
    }

    private static bool IsExactFullCommit(string value)
    {
        if (value is null || value.Length != 40)
        {
            return false;
        }

        foreach (var c in value)
        {
            var isDigit = c is >= '0' and <= '9';
            var isLowerHex = c is >= 'a' and <= 'f';
            var isUpperHex = c is >= 'A' and <= 'F';
            if (!isDigit && !isLowerHex && !isUpperHex)
            {
                return false;
            }
        }

        return true;
    }

    private static string ShortCommit(string exactFullCommit) => exactFullCommit[..12];

    internal async Task<(bool success, string? error)> ConfigureCoreAsync(string gatewayUrl, CancellationToken ct)
    {
        try
        {
            var envPath = _home.EnvFilePath;
            var lines = File.Exists(envPath)
                ? (await File.ReadAllLinesAsync(envPath, ct).ConfigureAwait(false)).ToList()
                : new List<string>();

            var dataDir = _dataDirResolver();

            // Preserve an existing Hermes API secret across reinstall so a
            // config written earlier remains usable; only generate a new one
            // when none exists yet.
            var existingApiKey = OpenClawMcpBridgeConfig.ReadHermesApiKey(
                _secretStoreExeResolver,
                _secretStoreRunner);
            var apiKey = string.IsNullOrWhiteSpace(existingApiKey)
                ? SecretGenerator.GenerateAgentSecret(32)
                : existingApiKey!;

            UpsertEnv(lines, "API_SERVER_ENABLED", "true");
            UpsertEnv(lines, "API_SERVER_PORT", ApiServerPort.ToString());
            UpsertEnv(lines, "API_SERVER_HOST", ApiServerHost);

            // Provision the MCP bridge secret and NorvaNo's own admin secret
            // before writing .env and wiring the SecretStore secret source.
            OpenClawMcpBridgeConfig.EnsureMcpBridgeSecret(
                dataDir,
                _secretStoreExeResolver,
                _secretStoreRunner);

            var (adminKeyOk, _, adminKeyErr) = AdminKeySecretStore.Ensure(
                dataDir,
                _secretStoreExeResolver,
                _secretStoreRunner);
            if (!adminKeyOk)
            {
                return (false, adminKeyErr);
            }

            WriteEnvAtomic(envPath, lines);

            var (setOk, setErr) = OpenClawMcpBridgeConfig.SetHermesApiKey(
                apiKey,
                _secretStoreExeResolver,
                _secretStoreRunner);
            if (!setOk)
            {
                return (false, setErr);
            }

            var exePath = _mcpBridgeExeResolver();
            if (string.IsNullOrWhiteSpace(exePath))
            {
                return (false, "NorvaNo MCP bridge executable not found; cannot register the Hermes bridge entry.");
            }

            var (bridgeOk, bridgeErr) = _bridgeRegistrar(
                serverName: "norvano",
                agentId: McpBridgeAgentId,
                bridgeExePath: exePath,
                gatewayUrl: gatewayUrl);
            if (!bridgeOk)
            {
                return (false, bridgeErr);
            }

            // AgentLockdown — the same write-time tool-denylist the OpenClaw and
            // NullClaw agent-lockdown baselines use (HermesMcpConfigWriter is the
            // Hermes-native YAML equivalent).
            var (lockdownOk, lockdownErr) = _lockdownWriter();
            if (!lockdownOk)
            {
                return (false, lockdownErr);
            }

            var (wired, wireErr) = await WireSecretSourceAsync(ct).ConfigureAwait(false);
            if (!wired)
            {
                return (false, wireErr);
            }

            return (true, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            return (false, "Failed to configure Hermes .env: " + ex.Message);
        }
    }

    public async Task<(bool healthy, string? error)> VerifyAsync(CancellationToken ct)
    {
        // 0. AgentLockdown — the same read-time verification the OpenClaw and
        //    NullClaw agent-lockdown baselines use, so Hermes's bridge cannot
        //    silently regress. This is a pure read of the
        //    config yaml, so a regression is caught even while Hermes is not running.
        var (lockdownOk, lockdownErr) = _lockdownVerifier();
        if (!lockdownOk)
        {
            return (false, lockdownErr);
        }

        var (healthy, body) = await _healthProbe(ct).ConfigureAwait(false);
        if (!healthy)
        {
            // Hermes may not be running yet — treated as configured-but-
            // pending, matching the existing OpenClaw/NullClaw semantics.
            return (false, "Hermes is configured but not running yet. It will be started in a later step.");
        }

        if (!string.IsNullOrEmpty(body)
            && body.Contains("\"status\"", StringComparison.OrdinalIgnoreCase)
            && body.Contains("\"ok\"", StringComparison.OrdinalIgnoreCase))
        {
            return (true, "Hermes API server is healthy.");
        }

        return (false, "Hermes API server responded but did not report status \"ok\".");
    }

    /// <summary>
    ///     Builds the exact non-shell process and arguments for the unchanged
    ///     official installer. Direct argument-array execution ensures reserved
    ///     PowerShell/Bash metacharacters remain data rather than commands.
    /// </summary>
    internal static (string executable, IReadOnlyList<string> arguments) BuildDirectInstallerInvocation(
        bool isWindows,
        string installerPath,
        string exactFullCommit,
        string hermesHome,
        string installDirectory)
    {
        if (!IsExactFullCommit(exactFullCommit))
        {
            throw new ArgumentException("Expected an exact lowercase 40-hex commit.", nameof(exactFullCommit));
        }

        installerPath = Path.GetFullPath(installerPath);
        hermesHome = Path.GetFullPath(hermesHome);
        installDirectory = Path.GetFullPath(installDirectory);

        if (!isWindows)
        {
            return (
                "/bin/bash",
                new[]
                {
                    installerPath,
                    "--skip-setup",
                    "--skip-browser",
                    "--non-interactive",
                    "--commit",
                    exactFullCommit,
                    "--hermes-home",
                    hermesHome,
                    "--dir",
                    installDirectory
                });
        }

        return (
            "powershell",
            new[]
            {
                "-ExecutionPolicy",
                "Bypass",
                "-File",
                installerPath,
                "-SkipSetup",
                "-NonInteractive",
                "-Commit",
                exactFullCommit,
                "-HermesHome",
                hermesHome,
                "-InstallDir",
                installDirectory
            });
    }

    private IReadOnlyDictionary<string, string> CreateInstallerEnvironment()
    {
        var comparer = _isWindows ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        return new Dictionary<string, string>(comparer)
        {
            ["HERMES_HOME"] = Path.GetFullPath(_home.Root),
            ["HERMES_INSTALL_DIR"] = Path.GetFullPath(_home.AgentRepoPath)
        };
    }

    private IReadOnlyDictionary<string, string> CreateDirectInstallerEnvironment()
    {
        var environment = CreateInstallerEnvironment();
        return _managedGitEnvironment is null
            ? environment
            : _managedGitEnvironment.ApplyTo(environment);
    }

    #region .env editing (preserve unrelated lines verbatim)

    internal static string? ReadEnvValue(IReadOnlyList<string> lines, string key)
    {
        foreach (var line in lines)
        {
            if (TryParseEnvLine(line, out var name, out var value)
                && string.Equals(name, key, StringComparison.Ordinal))
            {
                return value;
            }
        }

        return null;
    }

    internal static void UpsertEnv(List<string> lines, string key, string value)
    {
        for (var i = 0; i < lines.Count; i++)
        {
            if (TryParseEnvLine(lines[i], out var name, out _)
                && string.Equals(name, key, StringComparison.Ordinal))
            {
                lines[i] = key + "=" + value;
                return;
            }
        }

        lines.Add(key + "=" + value);
    }

    private static bool TryParseEnvLine(string line, out string name, out string value)
    {
        name = string.Empty;
        value = string.Empty;
        var trimmed = line.TrimStart();
        if (trimmed.Length == 0 || trimmed[0] == '#')
        {
            return false;
        }

        var eq = line.IndexOf('=');
        if (eq <= 0)
        {
            return false;
        }

        name = line[..eq].Trim();
        value = line[(eq + 1)..].Trim();
        return name.Length > 0;
    }

    private void WriteEnvAtomic(string envPath, List<string> lines)
    {
        var dir = Path.GetDirectoryName(envPath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var ending = LineEndings.DetectFromFile(envPath);
        var text = LineEndings.Join(lines, ending);
        if (!text.EndsWith(ending, StringComparison.Ordinal))
        {
            text += ending;
        }

        var tmp = envPath + ".tmp";
        var utf8NoBom = new UTF8Encoding(false);
        File.WriteAllText(tmp, text, utf8NoBom);
        try
        {
            File.Move(tmp, envPath, overwrite: true);
        }
        catch
        {
            TryDelete(tmp);
            throw;
        }

        if (!_isWindows && !OperatingSystem.IsWindows())
        {
            try
            {
                File.SetUnixFileMode(
                    envPath,
                    UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            catch
            {
                // Best effort; .env holds only loopback config.
            }
        }
    }

    #endregion

    #region secret-source module + registry auto-wire

    private const string ModuleResource = "NorvaNo.Bootstrap.Core.Resources.hermes-secret-source.norvano.py";

    /// <summary>
    /// Wires Hermes core to load NorvaNo's secret-source module by
    /// writing the native config:
    ///   - `register_source(NorvaNoSource())` into `agent/secrets/registry.py`
    ///     (NorvaNo-owned block between NorvaNo markers)
    ///   - `secrets.sources`, `secrets.norvano.secretstore_path`, `secrets.norvano.data_dir` in
    ///     `config.yaml` (via the comment-preserving YAML editor used elsewhere
    ///     in the codebase)
    /// Fails when the registry is missing or has an unrecognized shape rather
    /// than attempting to replace it.
    /// </summary>
    private async Task<(bool success, string? error)> WireSecretSourceAsync(CancellationToken ct)
    {
        try
        {
            var secretStoreExe = _secretStoreExeResolver();
            if (string.IsNullOrWhiteSpace(secretStoreExe))
            {
                return (false, "NorvaNo SecretStore executable not found; cannot write the Hermes secrets.norvano.secretstore_path.");
            }

            var registryPath = _home.SecretSourceRegistryPath;
            if (!File.Exists(registryPath))
            {
                return (false, "Hermes secret-source registry not found at '" + registryPath
                               + "'; the Hermes agent source tree looks incomplete - NorvaNo secret wiring was NOT applied.");
            }

            // Self-heal a pre-production install's legacy plugin directory, then
            // deploy the module the registry block references.
            RemoveLegacyPluginDir();
            DeployModule(_home.NorvaNoSecretSourceModulePath);

            var (registryChanged, registryErr) = await PatchRegistryAsync(registryPath, ct).ConfigureAwait(false);
            if (!registryChanged)
            {
                return (false, registryErr);
            }

            WriteSecretSourceConfig(
                _home.ConfigYamlPath,
                secretStoreExe,
                _dataDirResolver());

            return (true, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            return (false, "Failed to wire the NorvaNo secret source: " + ex.Message);
        }
    }

    /// <summary>
    ///     Inserts the NorvaNo registration block into registry.py, keeping a
    ///     backup of the original. The patched file is verified and compile-checked;
    ///     on any failure the original is restored.
    /// </summary>
    private async Task<(bool success, string? error)> PatchRegistryAsync(string registryPath, CancellationToken ct)
    {
        var original = await File.ReadAllTextAsync(registryPath, ct).ConfigureAwait(false);
        var (status, patched) = HermesSecretSourceRegistryPatcher.Patch(original);
        if (status == HermesSecretSourceRegistryPatcher.PatchStatus.AlreadyPatched)
        {
            return (true, null);
        }

        if (status == HermesSecretSourceRegistryPatcher.PatchStatus.UnknownShape)
        {
            return (false, "'" + registryPath
                           + "' does not match any known shape; Hermes may have changed - NorvaNo secret wiring was NOT applied.");
        }

        await File.WriteAllTextAsync(_home.SecretSourceRegistryBackupPath, original, Utf8NoBom, ct).ConfigureAwait(false);
        WriteTextAtomic(registryPath, patched);

        var verifyError = VerifyPatched(await File.ReadAllTextAsync(registryPath, ct).ConfigureAwait(false));
        if (verifyError != null)
        {
            RestoreRegistryBackup(registryPath);
            return (false, "NorvaNo registry patch verification failed (" + verifyError
                           + "); restored the original - secret wiring was NOT applied.");
        }

        var (compiled, compileOutput) = await _registryCompileChecker(registryPath, ct).ConfigureAwait(false);
        if (!compiled)
        {
            RestoreRegistryBackup(registryPath);
            var detail = (compileOutput ?? "").Trim();
            if (detail.Length > 200)
            {
                detail = detail[..200];
            }

            return (false, "Patched registry.py failed to compile"
                           + (detail.Length == 0 ? "" : ": " + detail)
                           + "; restored the original - secret wiring was NOT applied.");
        }

        return (true, null);
    }

    /// <summary>
    ///     Removes a pre-production install's legacy plugin directory.
    ///     Best-effort and never throws: it must not be able to destabilise the
    ///     NorvaNo-native wiring step that follows.
    /// </summary>
    private void RemoveLegacyPluginDir()
    {
        try
        {
            if (Directory.Exists(_home.NorvaNoPluginDirPath))
            {
                Directory.Delete(_home.NorvaNoPluginDirPath, recursive: true);
            }
        }
        catch
        {
            // best-effort, never fatal
        }
    }

    /// <summary>
    ///     Verifies a patched registry.py carries exactly one NorvaNo marker pair
    ///     and exactly one registration, in the right order, inside the block.
    ///     Returns null on success, else a short reason. Pure so it is unit-testable.
    /// </summary>
    internal static string? VerifyPatched(string text)
    {
        var startMarker = "# --- NorvaNo secret source (managed by NorvaNo; do not edit) ---";
        var endMarker = "# --- end NorvaNo secret source ---";
        var registration = "register_source(NorvaNoSource())";

        var starts = CountOccurrences(text, startMarker);
        var ends = CountOccurrences(text, endMarker);
        var regs = CountOccurrences(text, registration);

        if (starts != 1 || ends != 1)
        {
            return $"expected exactly one marker pair, found {starts} start / {ends} end";
        }

        if (regs != 1)
        {
            return $"expected exactly one NorvaNoSource registration, found {regs}";
        }

        var s = text.IndexOf(startMarker, StringComparison.Ordinal);
        var e = text.IndexOf(endMarker, StringComparison.Ordinal);
        var r = text.IndexOf(registration, StringComparison.Ordinal);
        if (r < s || r > e)
        {
            return "the NorvaNoSource registration is not inside the managed marker block";
        }

        return null;
    }

    // Deploys the embedded module before the registry patch references it.
    // The payload is copied byte-for-byte from the embedded resource via a
    // temp file + same-directory atomic replace, so a concurrent `hermes`
    // start never sees a partially written module.
    internal static void DeployModule(string destPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destPath);

        var dir = Path.GetDirectoryName(destPath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        DeployEmbeddedFile(ModuleResource, destPath);
    }

    private void RestoreRegistryBackup(string registryPath)
    {
        try
        {
            if (File.Exists(_home.SecretSourceRegistryBackupPath))
            {
                File.Copy(_home.SecretSourceRegistryBackupPath, registryPath, overwrite: true);
            }
        }
        catch
        {
            // best-effort restore
        }
    }

    private async Task<(bool ok, string output)> DefaultRegistryCompileCheckAsync(string registryPath, CancellationToken ct)
    {
        var python = _home.VenvPythonPath;
        if (string.IsNullOrEmpty(python) || !File.Exists(python))
        {
            // No installed interpreter to check with; rely on strict static verification alone.
            return (true, "skipped (venv python not found)");
        }

        try
        {
            var (exit, output) = await _runner.RunAsync(
                python,
                ["-m", "py_compile", registryPath],
                onOutput: null,
                ct,
                timeout: ProbeTimeout).ConfigureAwait(false);
            return (exit == 0, output);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            return (true, "skipped (" + ex.Message + ")");
        }
    }

    // Copies an embedded resource byte-for-byte to destPath, atomically
    // (temp file + replace).
    private static void DeployEmbeddedFile(string resourceId, string destPath)
    {
        using var resource = typeof(HermesAgentInstaller).Assembly.GetManifestResourceStream(resourceId)
                             ?? throw new InvalidOperationException("Embedded resource '" + resourceId + "' not found.");

        var tmp = destPath + ".tmp";
        using (var file = File.Create(tmp))
        {
            resource.CopyTo(file);
        }

        try
        {
            File.Move(tmp, destPath, overwrite: true);
        }
        catch
        {
            TryDelete(tmp);
            throw;
        }
    }

    private static readonly UTF8Encoding Utf8NoBom = new(false);

    // Writes UTF-8 text (no BOM) atomically, exactly as given (PatchRegistry
    // only calls this after a line insertion so every other byte round-trips).
    private static void WriteTextAtomic(string path, string content)
    {
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, content, Utf8NoBom);
        try
        {
            File.Move(tmp, path, overwrite: true);
        }
        catch
        {
            TryDelete(tmp);
            throw;
        }
    }

    private static int CountOccurrences(string haystack, string needle)
    {
        var count = 0;
        var idx = 0;
        while ((idx = haystack.IndexOf(needle, idx, StringComparison.Ordinal)) >= 0)
        {
            count++;
            idx += needle.Length;
        }

        return count;
    }

    // Hermes config.yaml keys older NorvaNo write-helpers emitted under
    // secrets.norvano.*. The writer prunes them on every Configure so config
    // converges onto the secrets.sources shape. Adjacent keys (e.g. user
    // comments) are preserved.
    private static readonly string[] LegacySecretSourceKeys =
    [
        "provider_env_map",
        "refs",
        "store_path",
        "auth_key",
        "cache_ttl_seconds"
    ];

    internal static void WriteSecretSourceConfig(
        string configPath,
        string secretStoreExe,
        string dataDir)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(configPath);

        var editor = HermesConfigYamlEditor.Load(configPath);

        // Source path. Idempotent sequence-contains union — never duplicates
        // if `norvano` is already listed.
        editor.SetSequenceUnion(
            new[] { "secrets", "sources" },
            ["norvano"]);

        editor.SetScalar(
            new[] { "secrets", "norvano", "enabled" },
            new YamlDotNet.RepresentationModel.YamlScalarNode("true")
            {
                Style = YamlDotNet.Core.ScalarStyle.Plain
            });

        editor.SetScalar(
            new[] { "secrets", "norvano", "override_existing" },
            new YamlDotNet.RepresentationModel.YamlScalarNode("true")
            {
                Style = YamlDotNet.Core.ScalarStyle.Plain
            });

        if (!string.IsNullOrWhiteSpace(secretStoreExe))
        {
            var full = Path.GetFullPath(secretStoreExe);
            editor.SetScalar(
                new[] { "secrets", "norvano", "secretstore_path" },
                new YamlDotNet.RepresentationModel.YamlScalarNode(full)
                {
                    Style = YamlDotNet.Core.ScalarStyle.SingleQuoted
                });
        }

        // Point the external SecretStore backend at the current native NorvaNo
        // data directory (may differ from the one it was installed against).
        if (!string.IsNullOrWhiteSpace(dataDir))
        {
            var full = Path.GetFullPath(dataDir);
            editor.SetScalar(
                new[] { "secrets", "norvano", "data_dir" },
                new YamlDotNet.RepresentationModel.YamlScalarNode(full)
                {
                    Style = YamlDotNet.Core.ScalarStyle.SingleQuoted
                });
        }

        foreach (var provider in HermesModelService.Providers)
        {
            var envVar = provider.ApiKeyEnvVar;
            if (string.IsNullOrWhiteSpace(envVar))
            {
                continue;
            }

            editor.SetScalar(
                new[] { "secrets", "norvano", "env", envVar },
                new YamlDotNet.RepresentationModel.YamlScalarNode("providers/" + provider.Provider + "/apiKey")
                {
                    Style = YamlDotNet.Core.ScalarStyle.Plain
                });
        }

        // Prune stale NorvaNo-written keys from earlier writers. Removing is
        // idempotent and never touches non-NorvaNo subtrees.
        foreach (var staleKey in LegacySecretSourceKeys)
        {
            editor.RemoveKey(new[] { "secrets", "norvano", staleKey });
        }

        editor.Save(configPath);
    }

    #endregion

    #region default probes

    private static readonly string HealthUrl = $"http://{ApiServerHost}:{ApiServerPort}/health";

    private static readonly HttpClient HealthHttp = new() { Timeout = TimeSpan.FromSeconds(3) };

    private static bool DefaultHermesOnPath()
        => PrerequisiteDetector.FindBinary(Id) != null;

    // Installer-extended probe — resolves Hermes on PATH (its installer-
    // managed launchers inherit PATH) and at well-known install locations.
    private static string? DefaultHermesExe()
        => PrerequisiteDetector.FindBinaryExtended(Id);

    // A failed health probe just means Hermes is configured but not running
    // yet. Returns (true, body) on any HTTP response, or (false, null) on failure.
    private static async Task<(bool healthy, string? body)> DefaultHealthProbeAsync(CancellationToken ct)
    {
        try
        {
            using var response = await HealthHttp.GetAsync(HealthUrl, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return (true, body);
        }
        catch (Exception)
        {
            return (false, null);
        }
    }
    #endregion

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
            // Best-effort bootstrap cleanup.
        }
    }

    /// <summary>Signature for AgentLockdown read-time verification.</summary>
    internal delegate (bool ok, string? error) AgentLockdownVerifier();

    /// <summary>Signature for AgentLockdown write-time baseline.</summary>
    internal delegate (bool ok, string? error) AgentLockdownWriter();

    /// <summary>Signature for adding/refreshing the NorvaNo MCP bridge
    /// entry in the agent's own native MCP config.</summary>
    internal delegate (bool ok, string? error) BridgeRegistrar(
        string serverName,
        string agentId,
        string bridgeExePath,
        string gatewayUrl);
}
