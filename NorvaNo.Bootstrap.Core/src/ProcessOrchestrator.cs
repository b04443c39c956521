/*
 * Runs services as child "dotnet" processes, starting them in ascending StartOrder and stopping
 * them in descending order. When a service asks for it, startup polls that service's health URL
 * before the next service starts. Each started service gets an entry in a concurrent dictionary
 * keyed by name. The process Exited handler, the health wait and the stop path all update that
 * entry, and GetServiceStates copies it into fresh snapshots. Dispose kills any process trees
 * still running and disposes the health client.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using NorvaNo.Bootstrap.Core.Models;
using Microsoft.Extensions.Logging;

namespace NorvaNo.Bootstrap.Core;

/// <summary>
/// Orchestrates NorvaNo services via process-based deployment (non-Docker path).
/// </summary>
public sealed class ProcessOrchestrator : IServiceOrchestrator, IDisposable
{
    /// <summary>
    /// An entry appears only once StartServiceAsync runs for a name. Indexer assignment replaces
    /// any earlier entry under the same name.
    /// </summary>
    private readonly ConcurrentDictionary<string, ManagedProcess> _processes = new();
    private readonly IReadOnlyList<ServiceDefinition> _definitions;
    private readonly BootstrapOptions _options;
    private readonly ILogger<ProcessOrchestrator> _logger;
    private readonly HttpClient _healthClient;
    private bool _disposed;

    public ProcessOrchestrator(
        IReadOnlyList<ServiceDefinition> definitions,
        BootstrapOptions options,
        ILogger<ProcessOrchestrator> logger,
        HttpClient? healthClient = null)
    {
        ArgumentNullException.ThrowIfNull(definitions);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(logger);

        _definitions = definitions;
        _options = options;
        _logger = logger;
        // Dispose disposes this client whether it was passed in or created here.
        _healthClient = healthClient ?? CreateDefaultHealthClient();
    }

    public async Task StartAllAsync(CancellationToken cancellationToken = default)
    {
        // OrderBy is stable, so definitions with equal StartOrder start in list order.
        var ordered = _definitions
            .OrderBy(d => d.StartOrder)
            .ToList();

        foreach (var definition in ordered)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await StartServiceAsync(definition, cancellationToken).ConfigureAwait(false);

            // WaitForHealthyAsync also needs BaseUrl and returns at once without it. A health
            // timeout does not end the loop; it only marks the service Unhealthy.
            if (definition.WaitForHealthy && definition.HealthEndpoint is not null)
            {
                await WaitForHealthyAsync(definition, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    public async Task StopAllAsync(CancellationToken cancellationToken = default)
    {
        // Because the sort is stable, ties in StartOrder keep list order here rather than being
        // reversed.
        var reverse = _definitions
            .OrderByDescending(d => d.StartOrder)
            .ToList();

        foreach (var definition in reverse)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Services that never started, failed to start or are already stopped are skipped
            // inside StopServiceAsync.
            await StopServiceAsync(definition.Name, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Each call builds new instances with values copied at call time. A definition without an
    /// entry keeps ServiceInstance defaults.
    /// </summary>
    public IReadOnlyList<ServiceInstance> GetServiceStates() =>
        _definitions.Select(d =>
        {
            var instance = new ServiceInstance { Definition = d };
            if (_processes.TryGetValue(d.Name, out var managed))
            {
                instance.ProcessId = managed.ProcessId;
                instance.StartedAt = managed.StartedAt;
                instance.LastHealthCheck = managed.LastHealthCheck;
                instance.LastError = managed.LastError;
                instance.Status = managed.Status;
            }
            return instance;
        }).ToList();

    private async Task StartServiceAsync(ServiceDefinition definition, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Starting service {Service} from {Path}", definition.Name, definition.ExecutablePath);

        // The executable path is quoted and the extra arguments are appended as given. Trim drops
        // the trailing space when Arguments is empty, so "svc.dll" with no arguments gives
        // "\"svc.dll\"".
        var startInfo = new ProcessStartInfo
        {
            FileName = "dotnet",
            Arguments = $"\"{definition.ExecutablePath}\" {definition.Arguments}".Trim(),
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };

        // ProcessStartInfo's environment starts from the current process's variables, and this
        // adds the data directory on top.
        startInfo.EnvironmentVariables["NORVANO_DATA_DIR"] = _options.DataDirectory;

        // Without EnableRaisingEvents the Exited handler below would never run.
        var process = new Process
        {
            StartInfo = startInfo,
            EnableRaisingEvents = true
        };

        // The entry is created before Start so the event handlers can capture and update it.
        var managed = new ManagedProcess
        {
            Status = ServiceStatus.Starting,
            StartedAt = DateTimeOffset.UtcNow
        };

        // Output lines are logged at Debug and error lines at Warning; a null Data value marks the
        // end of a stream.
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data is not null)
            {
                _logger.LogDebug("[{Service}] {Output}", definition.Name, e.Data);
            }
        };

        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is not null)
            {
                _logger.LogWarning("[{Service}] {Error}", definition.Name, e.Data);
            }
        };

        // Exit code 0 records Stopped and clears LastError. Any other code records Failed with
        // "Exit code N".
        process.Exited += (_, _) =>
        {
            _logger.LogWarning("Service {Service} (PID {Pid}) exited with code {ExitCode}",
                definition.Name, managed.ProcessId, process.ExitCode);
            managed.Status = process.ExitCode == 0 ? ServiceStatus.Stopped : ServiceStatus.Failed;
            managed.LastError = process.ExitCode != 0 ? $"Exit code {process.ExitCode}" : null;
        };

        // A failed start is still recorded, but with no Process, so StopServiceAsync and Dispose
        // leave it alone.
        if (!process.Start())
        {
            managed.Status = ServiceStatus.Failed;
            managed.LastError = "Failed to start process";
            _processes[definition.Name] = managed;
            _logger.LogError("Failed to start service {Service}", definition.Name);
            return;
        }

        managed.ProcessId = process.Id;
        managed.Process = process;
        managed.Status = ServiceStatus.Running;
        _processes[definition.Name] = managed;

        // Reading starts only after the entry is stored. The redirected pipes must be drained, or
        // the child can block once a pipe buffer fills.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        _logger.LogInformation("Service {Service} started with PID {Pid}", definition.Name, process.Id);
        await Task.CompletedTask;
    }

    private async Task WaitForHealthyAsync(ServiceDefinition definition, CancellationToken cancellationToken)
    {
        if (definition.BaseUrl is null || definition.HealthEndpoint is null)
        {
            return;
        }

        var healthUrl = new Uri(new Uri(definition.BaseUrl), definition.HealthEndpoint);
        var timeout = TimeSpan.FromSeconds(_options.HealthCheckTimeoutSeconds);
        // This token fires on caller cancellation or after HealthCheckTimeoutSeconds.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        timeoutCts.CancelAfter(timeout);

        _logger.LogInformation(
            "Waiting for {Service} to become healthy at {Url} (timeout: {Timeout}s)",
            definition.Name, healthUrl, _options.HealthCheckTimeoutSeconds);

        while (!timeoutCts.Token.IsCancellationRequested)
        {
            try
            {
                // A non-success status falls through to the one-second delay and another attempt.
                using var response = await _healthClient.GetAsync(healthUrl, timeoutCts.Token).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    if (_processes.TryGetValue(definition.Name, out var managed))
                    {
                        managed.Status = ServiceStatus.Healthy;
                        managed.LastHealthCheck = DateTimeOffset.UtcNow;
                    }

                    _logger.LogInformation("Service {Service} is healthy", definition.Name);
                    return;
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
            }

            // Refused connections and per-request timeouts were swallowed above so polling
            // continues. Caller cancellation swallowed there resurfaces from this delay.
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(1), timeoutCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Only the startup timeout breaks the loop. A cancelled caller token lets the
                // exception propagate out of StartAllAsync.
                break;
            }
        }

        _logger.LogWarning(
            "Service {Service} did not become healthy within {Timeout}s",
            definition.Name, _options.HealthCheckTimeoutSeconds);

        if (_processes.TryGetValue(definition.Name, out var timedOut))
        {
            timedOut.Status = ServiceStatus.Unhealthy;
            timedOut.LastError = "Health check timeout during startup";
        }
    }

    private async Task StopServiceAsync(string serviceName, CancellationToken cancellationToken)
    {
        // With no entry or no Process there is nothing to stop, which also makes a repeated stop a
        // no-op.
        if (!_processes.TryGetValue(serviceName, out var managed) || managed.Process is null)
        {
            return;
        }

        _logger.LogInformation("Stopping service {Service} (PID {Pid})", serviceName, managed.ProcessId);
        managed.Status = ServiceStatus.Stopping;

        try
        {
            if (!managed.Process.HasExited)
            {
                // The whole process tree is killed, with no graceful shutdown request. The wait
                // then lasts at most 10 seconds or until the caller cancels.
                managed.Process.Kill(entireProcessTree: true);
                using var waitCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                waitCts.CancelAfter(TimeSpan.FromSeconds(10));
                await managed.Process.WaitForExitAsync(waitCts.Token).ConfigureAwait(false);
            }

            managed.Status = ServiceStatus.Stopped;
            _logger.LogInformation("Service {Service} stopped", serviceName);
        }
        catch (Exception ex) when (ex is InvalidOperationException or OperationCanceledException)
        {
            _logger.LogWarning(ex, "Error stopping service {Service}", serviceName);
            managed.Status = ServiceStatus.Failed;
            managed.LastError = ex.Message;
        }
        finally
        {
            // The entry stays in the dictionary, so GetServiceStates still reports the last status
            // after the Process is cleared.
            managed.Process.Dispose();
            managed.Process = null;
        }
    }

    private static HttpClient CreateDefaultHealthClient()
    {
        // Connecting is capped at 5 seconds and a whole request at 10. A request timeout surfaces
        // as TaskCanceledException, which the poll loop retries.
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(5)
        };

        return new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(10)
        };
    }

    public void Dispose()
    {
        // Repeated calls do nothing after the first.
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        // Remaining trees are killed without waiting for exit, and Status is not updated.
        foreach (var managed in _processes.Values)
        {
            var process = managed.Process;
            if (process is not null && !process.HasExited)
            {
                try
                {
                    managed.Process.Kill(entireProcessTree: true);
                }
                catch (InvalidOperationException)
                {
                    // Ignore - process already exited
                }
            }

            managed.Process?.Dispose();
        }

        _healthClient.Dispose();
    }

    /// <summary>
    /// Mutable per-service state, written both from process event handlers and from the
    /// orchestrator's methods.
    /// </summary>
    private sealed class ManagedProcess
    {
        public Process? Process { get; set; }
        public int? ProcessId { get; set; }
        public ServiceStatus Status { get; set; }
        public DateTimeOffset? StartedAt { get; set; }
        public DateTimeOffset? LastHealthCheck { get; set; }
        public string? LastError { get; set; }
    }
}
