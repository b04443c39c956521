/*
 * Runs one background loop that checks every installed agent's runtime and raises HealthChanged
 * when the result differs from the last one raised. Each pass calls CheckNowAsync, which reads the
 * installed ids, resolves a supervisor for each, and queries all of them at once. Ids with no
 * supervisor are left out. The loop compares each new list with _lastPublished. Dispose cancels
 * the token the loop waits on.
 */
namespace NorvaNo.Core;

using NorvaNo.Bootstrap.Core.Agents;

/// <summary>
/// Change detection in RunAsync uses this record's value equality, so two statuses with equal
/// fields count as unchanged.
/// </summary>
public sealed record AgentRuntimeHealthStatus(string AgentId, string DisplayName, bool IsHealthy);

/// <summary>
/// Polls every installed agent through its <see cref="IAgentRuntimeSupervisor"/>
/// and publishes only state transitions.
/// </summary>
public sealed class AgentRuntimeHealthMonitor : IDisposable
{
    private static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(15);
    private readonly Func<IReadOnlyList<string>> _installedAgents;
    private readonly Func<string, IAgentRuntimeSupervisor?> _supervisorResolver;
    private readonly TimeSpan _pollInterval;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _startLock = new();
    private Task? _loop;
    private IReadOnlyList<AgentRuntimeHealthStatus>? _lastPublished;

    public AgentRuntimeHealthMonitor(string dataRoot)
        : this(
            () => ActiveAgentStore.ReadInstalled(dataRoot),
            CreateSupervisorResolver(dataRoot),
            DefaultPollInterval)
    {
        // CreateSupervisorResolver already runs this same check while the chained constructor's
        // arguments are built.
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
    }

    private static Func<string, IAgentRuntimeSupervisor?> CreateSupervisorResolver(string dataRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);

        var openClaw = new OpenClawRuntimeSupervisor();
        var hermes = new HermesRuntimeSupervisor(dataRoot);
        // Every Hermes id maps to one shared Hermes supervisor. Only "openclaw", in any letter
        // case, maps to OpenClaw. Any other id gets null and is skipped.
        return agentId => ActiveAgentStore.IsHermes(agentId)
            ? hermes
            : string.Equals(agentId, "openclaw", StringComparison.OrdinalIgnoreCase) ? openClaw : null;
    }

    internal AgentRuntimeHealthMonitor(
        Func<IReadOnlyList<string>> installedAgents,
        Func<string, IAgentRuntimeSupervisor?> supervisorResolver,
        TimeSpan pollInterval)
    {
        _installedAgents = installedAgents ?? throw new ArgumentNullException(nameof(installedAgents));
        _supervisorResolver = supervisorResolver ?? throw new ArgumentNullException(nameof(supervisorResolver));
        // A zero delay would make the loop poll back to back.
        if (pollInterval <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(pollInterval));
        _pollInterval = pollInterval;
    }

    public event Action<IReadOnlyList<AgentRuntimeHealthStatus>>? HealthChanged;

    public void Start()
    {
        // The lock and ??= together start only one loop; later calls do nothing.
        lock (_startLock)
            _loop ??= Task.Run(() => RunAsync(_stop.Token));
    }

    internal async Task<IReadOnlyList<AgentRuntimeHealthStatus>> CheckNowAsync(CancellationToken ct)
    {
        // For example, ["openclaw", " ", "OpenClaw", "hermes"] becomes ["openclaw", "hermes"].
        // Distinct keeps the first spelling it sees.
        var agents = _installedAgents()
            .Where(agentId => !string.IsNullOrWhiteSpace(agentId))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return (await Task.WhenAll(agents.Select(async agentId =>
        {
            var supervisor = _supervisorResolver(agentId);
            // This null placeholder is filtered out after WhenAll, so unresolved ids never appear
            // in the result.
            if (supervisor is null) return null!;

            var healthy = false;
            try
            {
                healthy = await supervisor.IsRunningAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of ct itself propagates and stops the pass; any other
                // exception, including a foreign cancellation, leaves healthy false.
                throw;
            }
            catch
            {
                // A failed live check is published as unhealthy.
            }

            return new AgentRuntimeHealthStatus(
                supervisor.AgentId,
                ActiveAgentStore.IsHermes(supervisor.AgentId) ? "Hermes" : "OpenClaw",
                healthy);
        })).ConfigureAwait(false)).Where(status => status is not null).Select(status => status!).ToArray();
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var states = await CheckNowAsync(ct).ConfigureAwait(false);
                // The first pass always publishes. SequenceEqual is order-sensitive, and the order
                // follows the installed list.
                if (_lastPublished is null || !_lastPublished.SequenceEqual(states))
                {
                    // This is stored before invoking, so a throwing subscriber does not cause the
                    // same states to be republished next pass.
                    _lastPublished = states;
                    try { HealthChanged?.Invoke(states); } catch { /* subscriber errors don't stop polling */ }
                }
                await Task.Delay(_pollInterval, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch
            {
                // After any other failure, such as the installed-agent lookup throwing, it waits a
                // full interval and retries; _lastPublished is left unchanged.
                try { await Task.Delay(_pollInterval, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            }
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _stop.Dispose();
    }
}
