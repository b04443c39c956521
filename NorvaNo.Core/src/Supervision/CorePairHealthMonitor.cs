/*
 * Runs a background loop that waits 15 seconds and then awaits the supplied ensure callback,
 * repeating until disposed. The first check therefore happens one interval after Start, not at
 * once. Failures of the callback are logged and do not stop the loop.
 */
using Microsoft.Extensions.Logging;

namespace NorvaNo.Core.Supervision;

/// <summary>
/// Calls the core-pair check (StartupOrchestrator.EnsureCoreServicesAsync) on a fixed interval so
/// a Gateway or Executor that dies later is brought back without user action.
/// </summary>
public sealed class CorePairHealthMonitor : IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(15);

    private readonly Func<CancellationToken, Task> _ensure;
    private readonly ILogger _logger;
    private readonly CancellationTokenSource _stop = new();
    private Task? _loop;

    public CorePairHealthMonitor(Func<CancellationToken, Task> ensure, ILogger logger)
    {
        _ensure = ensure ?? throw new ArgumentNullException(nameof(ensure));
        _logger = logger;
    }

    /// <summary>
    /// The ??= keeps a second Start call from launching a second loop.
    /// </summary>
    public void Start() => _loop ??= Task.Run(() => RunAsync(_stop.Token));

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(Interval, ct).ConfigureAwait(false);
                await _ensure(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Core pair health check failed");
            }
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        // Waits up to 5 seconds for the loop to finish and swallows an AggregateException before
        // disposing the token source it used.
        try { _loop?.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
        _stop.Dispose();
    }
}
