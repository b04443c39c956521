/*
 * Polls the data root for a queued background-service change, settles it and reports the outcome.
 * Start and Stop are answered at once with the registration state read from the marker file. Any
 * other action goes through SupervisorServiceRegistration, which returns its own status and state.
 * The report goes first to the Gateway over HTTP with the admin key; if that fails, it falls back
 * to the result file. A Stop calls the restart callback only after the report is done. A single
 * background loop started by Start does all of this, and Dispose ends it through a shared
 * cancellation source.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Core.Supervision;

/// <summary>
/// Picks up the background-service change the Gateway queues in
/// <c>config/supervisor-service-pending.json</c> and reports the outcome to the Gateway's
/// <c>apply-result</c> route (or, when the Gateway is unreachable, straight into the result file).
/// A Stop request stops this supervisor; Start is already satisfied by it running; Register and
/// Unregister go through <see cref="SupervisorServiceRegistration"/>.
/// </summary>
public sealed class SupervisorServicePickupService : IDisposable
{
    /// <summary>
    /// Each pass waits this long before reading, so the first check comes five seconds after Start
    /// and each later one five seconds after the previous pass ends.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);

    private readonly string _dataRoot;
    private readonly string _adminKey;
    private readonly Action<string> _onStatus;
    private readonly Func<PendingSupervisorServiceChange, Task> _onRestartRequested;
    private readonly int _consoleHttpPort;
    private readonly ILogger _logger;
    private readonly CancellationTokenSource _stop = new();
    private Task? _loop;

    public SupervisorServicePickupService(
        string dataRoot,
        string adminKey,
        Action<string> onStatus,
        Func<PendingSupervisorServiceChange, Task> onRestartRequested,
        int consoleHttpPort,
        ILogger logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(adminKey);
        _dataRoot = dataRoot;
        _adminKey = adminKey;
        _onStatus = onStatus;
        _onRestartRequested = onRestartRequested;
        _consoleHttpPort = consoleHttpPort;
        _logger = logger;
    }

    /// <summary>
    /// The ??= keeps one loop per instance, so later calls start nothing new. The loop runs on the
    /// thread pool until Dispose cancels _stop.
    /// </summary>
    public void Start() => _loop ??= Task.Run(() => RunAsync(_stop.Token));

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(Interval, ct).ConfigureAwait(false);
                // A null result ends this pass, and the loop waits again.
                if (SupervisorServiceFiles.TryReadPending(_dataRoot) is not { } pending)
                    continue;

                // The marker's values are what gets reported for Start and Stop; for every other
                // action the registration step below replaces them.
                var registered = SupervisorServiceFiles.TryReadMarker(_dataRoot)?.Registered ?? false;
                var mechanism = SupervisorServiceFiles.TryReadMarker(_dataRoot)?.Mechanism;
                (string? status, string? detail) = pending.Action switch
                {
                    SupervisorServiceAction.Start => ("Applied", "The background service is running."),
                    SupervisorServiceAction.Stop => ("Applied", "The background service is stopping."),
                    _ => (null, null),
                };
                // Only actions other than Start and Stop reach here, and ApplyAsync supplies
                // status, detail and the observed registration state together.
                if (status is null)
                {
                    (status, detail, registered, mechanism) = await SupervisorServiceRegistration.ApplyAsync(
                        pending.Action, _dataRoot, System.Environment.ProcessPath!, ct).ConfigureAwait(false);
                }
                _onStatus($"Background service {pending.Action}: {detail}");
                // Reporting comes before the restart callback, so a Stop's outcome is sent or
                // written before the supervisor acts on it.
                await ReportAsync(pending, status!, detail!, registered, mechanism, ct).ConfigureAwait(false);
                if (pending.Action == SupervisorServiceAction.Stop)
                    await _onRestartRequested(pending).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation caused by the loop's own token is the normal way out of the loop.
                return;
            }
            catch (Exception ex)
            {
                // Any other failure is only logged, and the next pass tries again with whatever
                // pending file is then on disk. This includes a cancellation not caused by the
                // token.
                _logger.LogWarning(ex, "Service change pickup failed");
            }
        }
    }

    /// <summary>
    /// A success status returns without touching any local file. A refused status or an
    /// HttpRequestException falls through to writing the result file and deleting the pending one.
    /// Any other exception goes up to the loop's handler.
    /// </summary>
    private async Task ReportAsync(PendingSupervisorServiceChange pending, string status, string detail, bool registered, string? mechanism, CancellationToken ct)
    {
        try
        {
            // A fresh client per report, disposed afterwards; the ten-second timeout bounds each
            // attempt.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            using var request = new HttpRequestMessage(HttpMethod.Post,
                new Uri(GatewayUriBuilder.BuildBaseUri(_consoleHttpPort), "/api/admin/supervisor-service/apply-result"))
            {
                Content = JsonContent.Create(new
                {
                    requestId = pending.RequestId,
                    action = pending.Action.ToString(),
                    status,
                    detail,
                    observedRegistered = registered,
                    mechanism,
                }),
            };
            request.Headers.Add("X-Admin-Key", _adminKey);
            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
                return;
            _logger.LogWarning("Gateway refused the service change result ({Status})", (int)response.StatusCode);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning("Gateway unreachable for the service change result: {Reason}", ex.Message);
        }

        // The fallback result is stamped with the current UTC time, and the pending file is
        // removed only after the result is written.
        SupervisorServiceFiles.WriteResult(_dataRoot, new SupervisorServiceApplyResult(
            pending.RequestId, pending.Action, status, detail, registered, mechanism, DateTimeOffset.UtcNow));
        SupervisorServiceFiles.DeletePending(_dataRoot);
    }

    public void Dispose()
    {
        _stop.Cancel();
        // Waits at most five seconds for the loop. An AggregateException from the loop task is
        // swallowed so the token source is still disposed.
        try { _loop?.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
        _stop.Dispose();
    }
}
