/*
 * Adapts Hermes to the agent host operations. Start and restart go through a runtime supervisor
 * built on the data directory, and model status and changes go through HermesModelService.
 * Validation reads the config.yaml that HermesHome resolves. Configure and repair always fail with
 * a SetupWizardRequired error, and OpenUi always fails because Hermes has no web UI. Supervisor
 * outcomes become HostOpResult records through ToResult, so no lifecycle failure surfaces as an
 * exception from the supervisor's result.
 */
using System.Diagnostics;
using NorvaNo.Bootstrap.Core.Agents;
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Core;

/// <summary>
/// Hermes host service operations: the runtime through <see cref="HermesRuntimeSupervisor"/>, the
/// model through <see cref="HermesModelService"/> on Hermes' own <c>config.yaml</c>.
/// </summary>
public sealed class HermesHostOps : IAgentHostOps
{
    /// <summary>
    /// Kept only for the local provider lookup in GetKnownProvidersAsync; the supervisor gets its
    /// own copy of the path.
    /// </summary>
    private readonly string _dataDir;
    private readonly HermesRuntimeSupervisor _supervisor;

    public HermesHostOps(string dataDir)
    {
        // Rejects a null, empty or whitespace path before the supervisor is built, so no instance
        // exists with an unusable data directory.
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDir);
        _dataDir = dataDir;
        _supervisor = new HermesRuntimeSupervisor(dataDir);
    }

    /// <summary>Hermes is configured by the Setup Wizard only, as OpenClaw is.</summary>
    public Task<HostOpResult> ConfigureAsync(CancellationToken ct = default)
        => Task.FromResult(new HostOpResult
        {
            Success = false,
            Error = "SetupWizardRequired: Hermes configuration must run through NorvaNo Setup Wizard.",
        });

    public Task<HostOpResult> RepairAsync(CancellationToken ct = default)
        => Task.FromResult(new HostOpResult
        {
            Success = false,
            Error = "SetupWizardRequired: Hermes repair requires a fresh Setup Wizard attempt.",
        });

    public async Task<HostOpResult> RestartAsync(CancellationToken ct = default)
        => ToResult(await _supervisor.RestartAsync(null, ct).ConfigureAwait(false), "Hermes restarted.", "Restart failed.");

    /// <summary>
    /// Checks IsRunningAsync first, so when Hermes is already up this returns success without
    /// asking the supervisor to start it again.
    /// </summary>
    public async Task<HostOpResult> StartAsync(CancellationToken ct = default)
        => await _supervisor.IsRunningAsync(ct).ConfigureAwait(false)
            ? new HostOpResult { Success = true, Message = "Hermes is already running." }
            : ToResult(await _supervisor.StartAsync(null, ct).ConfigureAwait(false), "Hermes started.", "Failed to start Hermes.");

    /// <summary>Hermes serves an API, not a web UI.</summary>
    public HostOpResult OpenUi()
        => new() { Success = false, Error = "Hermes has no web UI; use the NorvaNo dashboard chat." };

    public HostOpResult OpenLogs()
    {
        try
        {
            // The folder is the parent of the supervisor's log file; when that folder does not
            // exist nothing is opened, but the result still reports success.
            var logsDir = Path.GetDirectoryName(_supervisor.LogFilePath)!;
            if (Directory.Exists(logsDir))
                Process.Start(new ProcessStartInfo { FileName = logsDir, UseShellExecute = true });
            return new HostOpResult { Success = true, Message = "Opened logs folder." };
        }
        catch (Exception ex)
        {
            // Any exception from resolving the path or from the shell launch becomes a failed
            // result carrying its message.
            return new HostOpResult { Success = false, Error = ex.Message };
        }
    }

    public Task<HostConfigValidation> ValidateAsync(CancellationToken ct = default)
    {
        // When config.yaml is absent, Found is false and model status is not read at all.
        var configPath = HermesHome.Resolve().ConfigYamlPath;
        if (!File.Exists(configPath))
        {
            return Task.FromResult(new HostConfigValidation
            {
                Found = false,
                Errors = new[] { "Hermes configuration file not found." },
            });
        }

        // Validation errors come from parsing the file text, while the model fields come from
        // GetModelStatus, so one result carries both.
        var status = GetModelStatus();
        return Task.FromResult(new HostConfigValidation
        {
            Found = true,
            ConfigPath = configPath,
            Errors = HermesConfigManager.Validate(File.ReadAllText(configPath)).Errors.Select(e => e.Message).ToArray(),
            DefaultModel = status.DefaultModel,
            IsFullyConfigured = status.IsFullyConfigured,
            MissingProviders = status.MissingProviders,
        });
    }

    public HostModelStatus GetModelStatus()
    {
        var status = HermesModelService.GetModelStatus();
        // A provider counts as missing only when a model is configured, its key is absent and a
        // provider name is known. For example, a model set for provider "x" with no key gives
        // ["x"] and IsFullyConfigured false; no model at all gives an empty list but still not
        // fully configured.
        var missing = status.ModelConfigured && !status.ProviderKeyPresent && status.Provider is { } provider
            ? new[] { provider }
            : Array.Empty<string>();
        return new HostModelStatus
        {
            DefaultModel = status.DefaultModel,
            MissingProviders = missing,
            IsFullyConfigured = status.ModelConfigured && missing.Length == 0,
        };
    }

    public Task<HostModelConfigResult> ConfigureModelAsync(string provider, string modelId, string? apiKey, CancellationToken ct = default)
    {
        // RequiresRestart is set only on success, and the message names the model id that was set.
        var (ok, error) = HermesModelService.SetModel(provider, modelId, apiKey);
        return Task.FromResult(new HostModelConfigResult
        {
            Success = ok,
            Message = ok ? $"Hermes model set to {modelId}." : null,
            Error = ok ? null : error,
            RequiresRestart = ok,
        });
    }

    public async Task<IReadOnlyList<HostKnownProvider>> GetKnownProvidersAsync(CancellationToken ct = default)
    {
        var providers = HermesModelService.Providers.Select(p => new HostKnownProvider
        {
            Provider = p.Provider,
            DisplayName = p.DisplayName,
            DefaultModel = p.DefaultModel,
            ApiKeyUrl = p.ApiKeyUrl,
            ApiKeyGuide = p.ApiKeyGuide,
            BaseUrl = p.BaseUrl,
            Models = p.Models.Select(m => new HostKnownModel { Id = m.Id, DisplayName = m.DisplayName }).ToArray(),
        }).ToList();
        // Built-in providers come first, with local ones found under the data directory appended
        // after them.
        providers.AddRange(await LocalProviderHostSource.BuildAsync(_dataDir, ct).ConfigureAwait(false));
        return providers;
    }

    /// <summary>
    /// Example: an outcome of (false, null) yields Error = fallbackError, while (false, "x") keeps
    /// "x"; Message is set only on success.
    /// </summary>
    private static HostOpResult ToResult((bool Success, string? Error) outcome, string message, string fallbackError)
        => new()
        {
            Success = outcome.Success,
            Message = outcome.Success ? message : null,
            Error = outcome.Success ? null : outcome.Error ?? fallbackError,
        };
}
