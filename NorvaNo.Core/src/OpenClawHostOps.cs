/*
 * Implements the host operations for an OpenClaw install by delegating to the OpenClaw process,
 * config, model and binary helpers, and turns their tuple or outcome results into HostOpResult,
 * HostConfigValidation and model DTOs. The install mode is not cached: each operation calls the
 * injected resolver again, so a mode change between calls shows up on the next call. Configure and
 * repair never succeed; they only return an error whose prefix depends on whether the mode is
 * DockerCompose. Start tries a launch, polls until the process runs, and falls back to one
 * restart. Validation merges the config check with the model status.
 */
using System.Diagnostics;

using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Core;

/// <summary>
/// OpenClaw host service operations.
/// </summary>
public sealed class OpenClawHostOps : IAgentHostOps
{
    /// <summary>
    /// May be null; it is only passed on to LocalProviderHostSource.BuildAsync when known providers
    /// are listed.
    /// </summary>
    private readonly string? _dataDir;
    /// <summary>
    /// Called once at the start of each operation that needs the mode, and the result is reused for
    /// every helper call in that operation.
    /// </summary>
    private readonly Func<OpenClawInstallMode> _installModeResolver;

    /// <summary>
    /// Uses the OpenClawInstallDetector for the install mode.
    /// </summary>
    public OpenClawHostOps(string? dataDir = null)
        : this(dataDir, OpenClawInstallDetector.DetectInstallMode)
    {
    }

    /// <summary>
    /// Lets code in the same assembly supply the mode source, for example a delegate that always
    /// returns one mode.
    /// </summary>
    internal OpenClawHostOps(
        string? dataDir,
        Func<OpenClawInstallMode> installModeResolver)
    {
        _dataDir = dataDir;
        // A null resolver fails here at construction rather than at the first operation.
        _installModeResolver = installModeResolver ?? throw new ArgumentNullException(nameof(installModeResolver));
    }

    private static string GatewayUrl()
    {
        return GatewayUriBuilder.BuildBaseUri().ToString().TrimEnd('/');
    }

    /// <summary>
    /// Always returns Success false. Only DockerCompose gets the "ExternallyManaged:" prefix; every
    /// other mode gets "SetupWizardRequired:".
    /// </summary>
    public Task<HostOpResult> ConfigureAsync(CancellationToken ct = default)
    {
        // Cancellation is checked before the resolver runs; after that the method finishes
        // synchronously.
        ct.ThrowIfCancellationRequested();
        var installMode = _installModeResolver();
        var isDocker = installMode == OpenClawInstallMode.DockerCompose;
        return Task.FromResult(new HostOpResult
        {
            Success = false,
            Error = isDocker
                ? "ExternallyManaged: NorvaNo does not configure externally managed OpenClaw Docker deployments."
                : "SetupWizardRequired: host OpenClaw configuration must run through NorvaNo Setup Wizard.",
            Warnings = Array.Empty<string>()
        });
    }

    /// <summary>
    /// Follows the same pattern as ConfigureAsync: it always fails, and the mode only picks the
    /// error text.
    /// </summary>
    public Task<HostOpResult> RepairAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var installMode = _installModeResolver();
        var isDocker = installMode == OpenClawInstallMode.DockerCompose;
        return Task.FromResult(new HostOpResult
        {
            Success = false,
            Error = isDocker
                ? "ExternallyManaged: NorvaNo does not repair externally managed OpenClaw Docker deployments."
                : "SetupWizardRequired: host OpenClaw repair requires a fresh official-installer Setup Wizard attempt.",
            Warnings = Array.Empty<string>()
        });
    }

    public async Task<HostOpResult> RestartAsync(CancellationToken ct = default)
    {
        // Log output from the manager is dropped here; only the success flag and the error string
        // come back.
        var (success, error) = await OpenClawProcessManager.RestartAsync(
            _installModeResolver(),
            log: null,
            ct: ct).ConfigureAwait(false);

        // If the manager reports failure with a null error, the generic "Restart failed." is used.
        return new HostOpResult
        {
            Success = success,
            Message = success ? "OpenClaw restarted." : null,
            Error = success ? null : (error ?? "Restart failed."),
            Warnings = Array.Empty<string>()
        };
    }

    public async Task<HostOpResult> StartAsync(CancellationToken ct = default)
    {
        var installMode = _installModeResolver();
        var binaryPath = OpenClawBinaryResolver.FindBinary(installMode);
        // The start uses the resolved install mode, as the binary lookup and the restart do.
        var outcome = OpenClawProcessManager.TryStartDetailed(binaryOverride: binaryPath, mode: installMode);
        var started = outcome.Started;

        // Poll up to 15s for the process to come up.
        var warnings = new List<string>();
        if (started)
        {
            // Polls about once a second for 15 seconds. Task.Delay throws on cancellation, so a
            // cancelled token ends the wait with an exception, not a failed result.
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (DateTime.UtcNow < deadline)
            {
                if (await OpenClawProcessManager.IsRunningAsync(ct).ConfigureAwait(false))
                {
                    return new HostOpResult
                    {
                        Success = true,
                        Message = "OpenClaw started.",
                        Warnings = warnings
                    };
                }
                await Task.Delay(1000, ct).ConfigureAwait(false);
            }
        }

        // Reached when the launch was not reported as started, or when polling timed out. A
        // process seen running at this point still gets exactly one restart, and the result of
        // that restart is returned.
        if (await OpenClawProcessManager.IsRunningAsync(ct).ConfigureAwait(false))
        {
            // A process is running even though the start attempt did not confirm it;
            // try a single restart.
            warnings.Add("OpenClaw was still running after the start attempt. Trying one restart...");
            // The restart keeps the resolved install mode, as the start above does.
            var (restartOk, restartError) = await OpenClawProcessManager.RestartAsync(
                installMode, log: null, ct: ct).ConfigureAwait(false);
            return new HostOpResult
            {
                Success = restartOk,
                Message = restartOk ? "OpenClaw started." : null,
                Error = restartOk
                    ? null
                    : (restartError ?? "Failed to start OpenClaw."),
                Warnings = warnings
            };
        }

        // outcome.Describe() is only added when the launch itself was not reported as started; a
        // start that was reported but never seen running gets the generic message.
        return new HostOpResult
        {
            Success = false,
            Error = outcome.Started ? "Failed to start OpenClaw." : $"Failed to start OpenClaw: {outcome.Describe()}",
            Warnings = warnings
        };
    }

    public HostOpResult OpenUi()
    {
        try
        {
            // The address is fixed and does not come from GatewayUriBuilder. UseShellExecute is
            // needed so the OS hands the URL to its default handler.
            Process.Start(new ProcessStartInfo
            {
                FileName = "http://localhost:18789",
                UseShellExecute = true
            });
            return new HostOpResult { Success = true, Message = "Opened OpenClaw UI in browser.", Warnings = Array.Empty<string>() };
        }
        catch (Exception ex)
        {
            return new HostOpResult { Success = false, Error = ex.Message, Warnings = Array.Empty<string>() };
        }
    }

    public HostOpResult OpenLogs()
    {
        try
        {
            var logsDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".openclaw", "logs");
            // A missing logs folder is skipped silently, and the method still returns Success
            // true.
            if (Directory.Exists(logsDir))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = logsDir,
                    UseShellExecute = true
                });
            }
            return new HostOpResult { Success = true, Message = "Opened logs folder.", Warnings = Array.Empty<string>() };
        }
        catch (Exception ex)
        {
            return new HostOpResult { Success = false, Error = ex.Message, Warnings = Array.Empty<string>() };
        }
    }

    public async Task<HostConfigValidation> ValidateAsync(CancellationToken ct = default)
    {
        var installMode = _installModeResolver();
        try
        {
            var configPath = OpenClawConfigManager.FindConfigPath(installMode);
            // A null path and a path that does not exist both give Found false, with no model
            // fields set.
            if (configPath is null || !File.Exists(configPath))
            {
                return new HostConfigValidation
                {
                    Found = false,
                    Errors = new[] { "OpenClaw configuration file not found." },
                    Warnings = Array.Empty<string>()
                };
            }

            // Errors gets the warning only when the config is invalid and the warning is not null.
            // An invalid config without a warning therefore gives an empty Errors list.
            var (isValid, issues, warning) = OpenClawConfigManager.VerifyConfig(GatewayUrl(), installMode);

            // Model status is merged into the same validation result.
            var modelStatus = OpenClawModelService.GetModelStatus(installMode, log: _ => { });
            var allIssues = new List<string>();
            if (!isValid && warning is not null)
            {
                allIssues.Add(warning);
            }
            return new HostConfigValidation
            {
                Found = true,
                ConfigPath = configPath,
                Errors = allIssues,
                Warnings = Array.Empty<string>(),
                DefaultModel = modelStatus.DefaultModel,
                IsFullyConfigured = modelStatus.IsFullyConfigured,
                MissingProviders = modelStatus.MissingProviders
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            return new HostConfigValidation
            {
                Found = false,
                Errors = new[] { $"Validation failed: {ex.Message}" },
                Warnings = Array.Empty<string>()
            };
        }
    }

    public HostModelStatus GetModelStatus()
    {
        // Model service log messages are discarded.
        var status = OpenClawModelService.GetModelStatus(_installModeResolver(), log: _ => { });
        return new HostModelStatus
        {
            DefaultModel = status.DefaultModel,
            MissingProviders = status.MissingProviders,
            IsFullyConfigured = status.IsFullyConfigured
        };
    }

    public async Task<HostModelConfigResult> ConfigureModelAsync(
        string provider, string modelId, string? apiKey, CancellationToken ct = default)
    {
        // For the localfastpath provider, pass along the stored endpoint URL.
        var installMode = _installModeResolver();
        // Only the exact provider id "localfastpath" reads the store. A missing store entry or
        // model gives a null endpoint.
        var resolvedOwnEndpoint = provider == "localfastpath"
            ? (await NorvaNo.Bootstrap.Core.LocalModels.LocalFastPathStore.ReadAsync(ct).ConfigureAwait(false))?.Model?.EndpointUrl
            : null;
        // ApplyMainRole runs synchronously. RequiresRestart is only passed back to the caller; no
        // restart happens here.
        var outcome = new OpenClawRoleAdapter(installMode).ApplyMainRole(
            new MainRoleRequest
            {
                ProviderId = provider,
                ModelId = modelId,
                ApiKey = apiKey,
                OwnEndpointUrl = resolvedOwnEndpoint,
            });
        return new HostModelConfigResult
        {
            Success = outcome.Success,
            Message = outcome.Message,
            Error = outcome.Error,
            RequiresRestart = outcome.RequiresRestart,
        };
    }

    public async Task<IReadOnlyList<HostKnownProvider>> GetKnownProvidersAsync(CancellationToken ct = default)
    {
        // The cancellation token is not passed to the core provider lookup, only to the local
        // source below.
        var coreProviders = await OpenClawModelService.GetKnownProvidersAsync().ConfigureAwait(false);

        var providers = coreProviders.Select(p => new HostKnownProvider
        {
            Provider = p.Provider,
            DisplayName = p.DisplayName,
            DefaultModel = p.DefaultModel,
            ApiKeyUrl = p.ApiKeyUrl,
            ApiKeyGuide = p.ApiKeyGuide,
            Models = p.Models.Select(m => new HostKnownModel
            {
                Id = m.Id,
                DisplayName = m.DisplayName
            }).ToArray()
        }).ToList();

        // Local providers are appended after the core ones, so core providers keep their order at
        // the front of the list.
        providers.AddRange(await LocalProviderHostSource.BuildAsync(_dataDir, ct).ConfigureAwait(false));
        return providers;
    }
}
