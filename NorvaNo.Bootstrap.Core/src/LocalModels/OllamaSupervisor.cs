using System.Text.Json;

namespace NorvaNo.Bootstrap.Core.LocalModels;

/// <summary>
/// Lifecycle management for the local Ollama inference server.
///
/// <para>
/// Ollama is bound to <c>127.0.0.1:11434</c>. NorvaNo does not own
/// the binary path — it takes the installed server from the detection
/// result and drives <c>ollama serve</c> directly.
/// </para>
///
/// <para>
/// External (foreign) Ollama installs are observed, never managed:
/// <see cref="StartAsync"/> and <see cref="StopAsync"/> short-circuit
/// when detection reports <see cref="OllamaInstallKind.Foreign"/>.
/// </para>
/// </summary>
public sealed class OllamaSupervisor
{
    /// <summary>
    /// Health-probe ceiling used by <see cref="WaitForHealthyAsync"/>
    /// when no explicit timeout is supplied.
    /// </summary>
    private static readonly TimeSpan DefaultHealthTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Shared static HTTP client used by the default
    /// <see cref="_healthProbe"/> instead of constructing (and
    /// disposing) a new one per call.
    /// </summary>
    private static readonly HttpClient HealthHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(3),
    };

    /// <summary>
    /// Ollama's API listen port.
    /// </summary>
    public const int Port = 11434;

    /// <summary>
    /// Base URL of the running server. Always localhost.
    /// </summary>
    public const string BaseUrl = "http://127.0.0.1:11434";

    private readonly string _dataDirectory;
    private readonly Func<CancellationToken, Task<OllamaDetectionResult>> _detectionResolver;
    private readonly Func<ServerResourceSettings> _resourceSettingsResolver;
    private readonly IOllamaProcessRunner _runner;

    /// <summary>
    /// Health probe that returns whether the server is up and the JSON
    /// body from <c>GET /api/version</c>. Replaced in tests with a
    /// scripted fake; production code uses a short-timeout
    /// <see cref="HttpClient"/> call.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<(bool IsHealthy, string? ResponseBody)>> _healthProbe;

    /// <summary>
    /// PID of the last server we launched. Preferred by
    /// <see cref="StopAsync"/> over the PID file.
    /// </summary>
    private int? _launchedPid;

    /// <summary>Production constructor.</summary>
    /// <param name="dataDirectory">Root of NorvaNo's per-user data directory; the supervisor writes the server log into <c>logs/ollama-server.log</c> within it.</param>
    /// <param name="detectionResolver">Resolver for detection results; wired by the manager so the supervisor doesn't depend on the process surface directly.</param>
    /// <param name="resourceSettingsResolver">Resolver for the server resource settings passed to Ollama at launch.</param>
    public OllamaSupervisor(string dataDirectory, Func<CancellationToken, Task<OllamaDetectionResult>> detectionResolver, Func<ServerResourceSettings> resourceSettingsResolver)
        : this(dataDirectory, detectionResolver, resourceSettingsResolver, new DefaultOllamaProcessRunner(), DefaultHealthProbeAsync)
    {
    }

    /// <summary>
    /// Internal constructor exposing the process-runner and health-probe
    /// seams to the test project (via InternalsVisibleTo).
    /// </summary>
    internal OllamaSupervisor(
        string dataDirectory,
        Func<CancellationToken, Task<OllamaDetectionResult>> detectionResolver,
        Func<ServerResourceSettings> resourceSettingsResolver,
        IOllamaProcessRunner runner,
        Func<string, CancellationToken, Task<(bool, string?)>> healthProbe)
    {
        _dataDirectory = dataDirectory ?? throw new ArgumentNullException(nameof(dataDirectory));
        _detectionResolver = detectionResolver ?? throw new ArgumentNullException(nameof(detectionResolver));
        _resourceSettingsResolver = resourceSettingsResolver ?? throw new ArgumentNullException(nameof(resourceSettingsResolver));
        _runner = runner ?? throw new ArgumentNullException(nameof(runner));
        _healthProbe = healthProbe ?? throw new ArgumentNullException(nameof(healthProbe));
    }

    /// <summary>File where the launched server's PID is recorded.</summary>
    public string PidFilePath => Path.Combine(_dataDirectory, "ollama-server.pid");

    /// <summary>Where the supervisor tees the server's stdout and stderr.</summary>
    public string LogFilePath => Path.Combine(_dataDirectory, "logs", "ollama-server.log");

    /// <summary>Where Ollama should be pointed via <c>OLLAMA_MODELS</c> so models live under our tree.</summary>
    public string ModelsDirectory => Path.Combine(_dataDirectory, "ollama-models");

    /// <summary>The canonical Ollama health URL.</summary>
    public string HealthUrl => $"{BaseUrl}/api/version";

    /// <summary>
    /// Returns the <see cref="OllamaSupervisionMode"/> reported by detection.
    /// </summary>
    public async Task<OllamaSupervisionMode?> GetModeAsync(CancellationToken ct)
    {
        var detection = await _detectionResolver(ct).ConfigureAwait(false);
        return detection.Mode;
    }

    /// <summary>True when the server responds to a health probe on <see cref="HealthUrl"/>.</summary>
    public async Task<bool> IsRunningAsync(CancellationToken ct)
    {
        var (healthy, _) = await _healthProbe(HealthUrl, ct).ConfigureAwait(false);
        return healthy;
    }

    /// <summary>
    /// Returns the Ollama version string from the running server, or
    /// null when the server is not reachable / does not respond.
    /// </summary>
    public async Task<string?> GetVersionAsync(CancellationToken ct)
    {
        var (healthy, body) = await _healthProbe(HealthUrl, ct).ConfigureAwait(false);
        if (!healthy || string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        // A body that is not JSON, or has no string "version", gives null rather than an
        // exception.
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("version", out var version)
                && version.ValueKind == JsonValueKind.String)
            {
                return version.GetString();
            }

            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Polls the health endpoint until it reports healthy or the
    /// supplied timeout lapses. Returns true on the first success;
    /// false when the timeout elapses with no healthy probe.
    /// </summary>
    public async Task<bool> WaitForHealthyAsync(TimeSpan? timeout, CancellationToken ct)
    {
        // A null timeout falls back to the 20-second default; a zero or negative timeout skips the
        // loop and returns false without probing once.
        var deadline = DateTimeOffset.UtcNow + (timeout ?? DefaultHealthTimeout);
        while (DateTimeOffset.UtcNow < deadline)
        {
            // Checked before each probe so a cancelled caller exits even when the probe itself
            // ignores the token.
            ct.ThrowIfCancellationRequested();
            if (await IsRunningAsync(ct).ConfigureAwait(false))
            {
                return true;
            }

            // One-second spacing between probes; with the 3-second HTTP timeout a default
            // 20-second wait gives roughly five to twenty probes depending on how fast each one
            // fails.
            await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
        }

        return false;
    }

    /// <summary>
    /// Launches the Ollama server if it is installed under a managed
    /// mode and not yet running. Idempotent — when the server already
    /// answers on <see cref="HealthUrl"/>, this is a no-op.
    /// </summary>
    /// <param name="onOutput">Optional UI sink for progress messages.</param>
    /// <param name="ct">Caller cancellation.</param>
    /// <returns>Success when the server is healthy after this call; otherwise an error message.</returns>
    public async Task<(bool Success, string? Error)> StartAsync(
        Action<string>? onOutput, CancellationToken ct)
    {
        var detection = await _detectionResolver(ct).ConfigureAwait(false);

        switch (detection.Kind)
        {
            case OllamaInstallKind.NotInstalled:
                return (false, "Ollama is not installed.");
            case OllamaInstallKind.Foreign:
                onOutput?.Invoke("Ollama runs in external mode; NorvaNo does not manage its lifecycle.");
                return (true, null);
        }

        // Checked before the binary path so a server that already answers counts as success even
        // when detection recorded no path.
        if (await IsRunningAsync(ct).ConfigureAwait(false))
        {
            onOutput?.Invoke("Ollama already running.");
            return (true, null);
        }

        if (string.IsNullOrWhiteSpace(detection.BinaryPath))
        {
            return (false, "The managed Ollama install has no recorded binary path.");
        }

        // Ensure the models directory exists; OLLAMA_MODELS pins
        // downloads to our tree.
        Directory.CreateDirectory(ModelsDirectory);

        var env = BuildLaunchEnvironment();

        var args = $"serve";
        var binary = detection.BinaryPath!;
        // Quotes a path containing spaces so the runner sees it as one token, e.g. C:\Program
        // Files\x.exe becomes "C:\Program Files\x.exe" serve; an already quoted path is left as is
        // to avoid double quoting.
        var command = (binary.Contains(' ') && !binary.StartsWith("\"", StringComparison.Ordinal))
            ? $"\"{binary}\" {args}"
            : $"{binary} {args}";

        onOutput?.Invoke($"Starting Ollama: {command}");

        // A launch reported as started may still carry a null PID; RecordPid then clears the
        // in-memory PID and writes no file.
        var (started, pid) = await _runner.StartDetachedAsync(command, LogFilePath, env, ct).ConfigureAwait(false);
        if (!started)
        {
            return (false, "Failed to launch the Ollama server process.");
        }

        // Recorded before the health wait, so a server that launches but never turns healthy can
        // still be found and stopped by StopAsync.
        RecordPid(pid, onOutput);

        return await WaitForHealthyAsync(DefaultHealthTimeout, ct).ConfigureAwait(false)
            ? (true, null)
            : (false, "Ollama started but did not become healthy within timeout.");
    }

    /// <summary>
    /// Stops the server we launched: asks the process runner for a
    /// graceful stop and waits for the health endpoint to go dark,
    /// then falls back to killing the process tree. External installs
    /// are left untouched — observation-only mode.
    /// </summary>
    /// <param name="onOutput">Optional UI sink for progress messages.</param>
    /// <param name="ct">Caller cancellation.</param>
    public async Task StopAsync(Action<string>? onOutput, CancellationToken ct)
    {
        var mode = await _detectionResolver(ct).ConfigureAwait(false);
        if (mode.Kind == OllamaInstallKind.Foreign)
        {
            onOutput?.Invoke("Ollama runs in external mode; NorvaNo does not manage its lifecycle.");
            return;
        }

        // Without a PID nothing is stopped, even if some server answers on the port, so a server
        // this class did not launch is never killed.
        int? pid = ResolveRecordedPid();
        if (pid is null)
        {
            onOutput?.Invoke("No recorded Ollama PID to stop.");
            return;
        }

        // Attempt graceful shutdown twice before escalating to process-tree kill.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            onOutput?.Invoke($"Requesting Ollama shutdown (PID {pid}, attempt {attempt + 1}).");

            // Polling only runs after a graceful request is accepted; a refused request goes
            // straight to the next attempt without waiting.
            if (await _runner.TryGracefulStopAsync(pid.Value, ct).ConfigureAwait(false))
            {
                // Poll a few times to confirm the process exited after the graceful request.
                for (int poll = 0; poll < 3; poll++)
                {
                    if (!await IsRunningAsync(ct).ConfigureAwait(false))
                    {
                        ClearPid();
                        onOutput?.Invoke("Ollama stopped.");
                        return;
                    }

                    await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
                }
            }
        }

        // Graceful stop failed after retries — escalate to tree kill.
        if (_runner.TryKillProcessTree(pid.Value))
        {
            onOutput?.Invoke($"Stopped Ollama by killing PID {pid.Value}.");
        }

        // Cleared even when the kill fails, so a stale or reused PID is not targeted again by a
        // later stop.
        ClearPid();
    }

    /// <summary>
    /// Builds the environment-variable dictionary passed to the Ollama
    /// server. Pinning <c>OLLAMA_HOST</c> makes the bind address
    /// explicit; <c>OLLAMA_MODELS</c> keeps models inside the NorvaNo
    /// data tree. Retention and queue caps come from the persisted
    /// <see cref="ServerResourceSettings"/>.
    /// Exposed internally so the test project can verify the exact
    /// environment Ollama receives.
    /// </summary>
    internal Dictionary<string, string> BuildLaunchEnvironment()
    {
        ServerResourceSettings resources;
        try
        {
            // Any failure or null from the resolver falls back to defaults so a broken settings
            // store never blocks the launch.
            resources = _resourceSettingsResolver() ?? new ServerResourceSettings();
        }
        catch
        {
            resources = new ServerResourceSettings();
        }

        // Case-insensitive keys, matching how Windows treats environment variable names, so no
        // variable can be added twice under different casing.
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["OLLAMA_HOST"] = $"127.0.0.1:{Port}",
            ["OLLAMA_MODELS"] = ModelsDirectory,
            ["OLLAMA_KEEP_ALIVE"] = "5m",
            ["OLLAMA_MAX_LOADED_MODELS"] = resources.MaxLoadedModels.ToString(),
            ["OLLAMA_NUM_PARALLEL"] = resources.NumParallel.ToString(),
            ["OLLAMA_MAX_QUEUE"] = resources.MaxQueue.ToString(),
        };
    }

    private void RecordPid(int? pid, Action<string>? onOutput)
    {
        // Set before the null check so a launch without a PID drops any PID left from an earlier
        // launch.
        _launchedPid = pid;
        if (pid is not { } value)
        {
            return;
        }

        try
        {
            var directory = Path.GetDirectoryName(PidFilePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The file lets a later NorvaNo process find and stop this server after the in-memory
            // PID is gone.
            File.WriteAllText(PidFilePath, value.ToString());
            onOutput?.Invoke($"Recorded Ollama PID {value}.");
        }
        catch (Exception ex)
        {
            onOutput?.Invoke($"Could not write Ollama PID file: {ex.Message}");
        }
    }

    private int? ResolveRecordedPid()
    {
        // The in-memory PID wins over the file, since the file may belong to an earlier launch.
        if (_launchedPid is { } pid)
        {
            return pid;
        }

        // Pick up a PID written by a previous NorvaNo process.
        try
        {
            // Trim tolerates a trailing newline; a file that does not parse as an integer is
            // treated as no PID.
            if (File.Exists(PidFilePath) && int.TryParse(File.ReadAllText(PidFilePath).Trim(), out var parsed))
            {
                return parsed;
            }
        }
        catch
        {
            // Fall through and return null
        }

        return null;
    }

    private void ClearPid()
    {
        _launchedPid = null;
        try
        {
            if (File.Exists(PidFilePath))
            {
                File.Delete(PidFilePath);
            }
        }
        catch
        {
            // best-effort
        }
    }

    /// <summary>
    /// Production health probe: GET <c>/api/version</c> with a 3-second
    /// timeout, returning whether it was healthy and the full
    /// response body (or null on failure).
    ///
    /// <para>Uses the shared static <see cref="HealthHttp"/> instance
    /// so the connection pool stays warm and per-call disposal cost
    /// doesn't apply.</para>
    /// </summary>
    private static async Task<(bool IsHealthy, string? ResponseBody)> DefaultHealthProbeAsync(
        string healthUrl, CancellationToken ct)
    {
        try
        {
            using var response = await HealthHttp.GetAsync(healthUrl, ct).ConfigureAwait(false);
            // The body is read even for error statuses; callers only use it when the status was a
            // success.
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return (response.IsSuccessStatusCode, body);
        }
        catch
        {
            return (false, null);
        }
    }
}

internal static class WindowsOllamaRegistry
{
    /// <summary>Inno Setup app id used by Ollama.</summary>
    public const string UninstallKeyName = "{44E83376-CE68-45EB-8FC1-393500EB558C}_is1";

    private const string UninstallPath =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// WOW6432Node tree — the 32-bit side of the registry on a 64-bit
    /// Windows host.
    /// </summary>
    private const string UninstallPathWow64 =
        @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

    private const string RunKeyPath =
        @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// The Inno Setup DefaultDirName is
    /// <c>{localappdata}\Programs\Ollama</c>; this matches it even
    /// when <c>InstallLocation</c> is missing from the registry.
    /// </summary>
    /// <returns>The expected default Ollama install directory under <c>%LOCALAPPDATA%</c>; the folder may not exist if Ollama is not installed.</returns>
    public static string GetDefaultInstallDirectory() =>
        Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "Programs",
            "Ollama");

    /// <summary>
    /// Locates the Inno Setup uninstall key for Ollama and returns
    /// its <c>InstallLocation</c>.
    /// </summary>
    /// <returns>Presence flag, install directory (nullable when the value is missing), and the resolved <c>DisplayVersion</c>.</returns>
    public static (bool Found, string? InstallLocation, string? DisplayVersion)
        FindUninstallKey()
    {
        if (!OperatingSystem.IsWindows())
        {
            return (false, null, null);
        }

        return FindUninstallKeyWindows();
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static (bool Found, string? InstallLocation, string? DisplayVersion)
        FindUninstallKeyWindows()
    {
        // Probe each uninstall root in turn; the first one holding the
        // Ollama key wins.
        foreach (var (root, basePath) in EnumerateUninstallRoots())
        {
            try
            {
                // A missing key returns null rather than throwing, so the next root is tried.
                using var key = root.OpenSubKey($@"{basePath}\{UninstallKeyName}");
                if (key is null)
                {
                    continue;
                }

                var location = key.GetValue("InstallLocation") as string;
                var version = key.GetValue("DisplayVersion") as string;

                // Found is true even when both values are missing; callers must handle a null
                // location.
                return (true, location, version);
            }
            catch
            {
                // Fall through, try next root/hive.
            }
        }

        return (false, null, null);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static IEnumerable<(Microsoft.Win32.RegistryKey, string)> EnumerateUninstallRoots()
    {
        // HKCU covers a per-user install. A machine-level install would
        // land under HKLM, and a 32-bit installer on a 64-bit host
        // lands under HKLM\WOW6432Node.
        yield return (Microsoft.Win32.Registry.CurrentUser, UninstallPath);
        // Order matters: a per-user install in HKCU shadows any machine-wide one.
        yield return (Microsoft.Win32.Registry.LocalMachine, UninstallPath);
        yield return (Microsoft.Win32.Registry.LocalMachine, UninstallPathWow64);
    }

    /// <summary>
    /// Removes every HKCU Run value whose command points into the
    /// default Ollama install directory. Any other Run value is left intact.
    /// </summary>
    /// <returns>True when a value was removed; false otherwise.</returns>
    public static bool RemoveRunKeyAutostart()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        return RemoveRunKeyAutostartWindows();
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool RemoveRunKeyAutostartWindows()
    {
        // Covers the HKCU Run key only; the Startup folder shortcut is
        // handled by RemoveStartupFolderShortcut.
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            if (key is null)
            {
                return false;
            }

            var defaultInstallDir = GetDefaultInstallDirectory();

            // Scan ALL values for Run entries whose command targets the
            // Ollama install directory, whatever their name.
            bool removed = false;
            // Matched by command target rather than value name, so an entry renamed by a newer
            // installer is still found.
            foreach (var valueName in key.GetValueNames())
            {
                var val = key.GetValue(valueName) as string;
                if (val is not null && CommandTargetsDirectory(val, defaultInstallDir))
                {
                    // Any failure part-way leaves earlier deletions in place but returns false
                    // from the catch.
                    key.DeleteValue(valueName, throwOnMissingValue: false);
                    removed = true;
                }
            }

            return removed;
        }
        catch
        {
            return false;
        }
    }

    // Best-effort determination of whether a Run-entry command string
    // targets the given directory.  Checks the first quoted or unquoted
    // path token.
    internal static bool CommandTargetsDirectory(string command, string directory)
    {
        var trimmed = command.Trim();
        if (trimmed.Length == 0)
        {
            return false;
        }

        string rawPath;
        if (trimmed.StartsWith('"'))
        {
            var closeQuote = trimmed.IndexOf('"', 1);
            // An unclosed or empty quote falls back to stripping quotes from the whole string.
            rawPath = closeQuote > 1 ? trimmed.Substring(1, closeQuote - 1) : trimmed.Trim('"');
        }
        else
        {
            var space = trimmed.IndexOf(' ');
            // Unquoted commands end at the first space, so an unquoted path containing spaces is
            // cut short and will not match.
            rawPath = space > 0 ? trimmed.Substring(0, space) : trimmed;
        }

        // Use OrdinalIgnoreCase because Windows paths are compared
        // case-insensitively — never allow culture-dependent compare.
        var prefix = $"{directory.TrimEnd(Path.DirectorySeparatorChar)}{Path.DirectorySeparatorChar}";
        return rawPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Deletes any Ollama <c>.lnk</c> files in the user's Startup
    /// folder.
    /// </summary>
    /// <returns>True when at least one shortcut was deleted.</returns>
    public static bool RemoveStartupFolderShortcut()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            var startupFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Startup);
            if (string.IsNullOrEmpty(startupFolder) || !Directory.Exists(startupFolder))
            {
                return false;
            }

            bool removed = false;
            // Only names starting with Ollama and ending .lnk; a shortcut that fails to delete is
            // skipped and the rest still go.
            foreach (var shortcut in Directory.GetFiles(startupFolder, "Ollama*.lnk"))
            {
                try
                {
                    File.Delete(shortcut);
                    removed = true;
                }
                catch
                {
                    // Best-effort.
                }
            }

            return removed;
        }
        catch
        {
            return false;
        }
    }
}
