using System.Collections.Concurrent;
using NorvaNo.Contracts.Chat;

namespace NorvaNo.GatewayServer.Chat;

/// <summary>
/// Hermes-native approvals: a Hermes run that waits on an approval shows in the chat as a
/// proposed action; the dashboard's decision on it is posted back to that run.
/// </summary>
public sealed class HermesApprovalCoordinator(HermesRunsApi api, ILogger<HermesApprovalCoordinator> logger)
{
    private readonly ConcurrentDictionary<string, string> _held = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, ProposedActionStatus> _resolved = new(StringComparer.Ordinal);

    /// <summary>Holds a new approval of <paramref name="runId"/> under <paramref name="actionId"/>.</summary>
    public void Hold(string actionId, string runId) => _held[actionId] = runId;

    /// <summary>The run an approval is held for; null when it is not held.</summary>
    public string? TryGet(string actionId) => _held.TryGetValue(actionId, out var runId) ? runId : null;

    /// <summary>The status a resolved approval ended in; null when it was never resolved here.</summary>
    public ProposedActionStatus? TryGetResolvedStatus(string actionId)
        => _resolved.TryGetValue(actionId, out var status) ? status : null;

    /// <summary>
    /// The run's approval is gone (the run finished or stopped): an approval still held then can
    /// no longer be answered and ends TimedOut.
    /// </summary>
    public void Release(string actionId)
    {
        if (_held.TryRemove(actionId, out _))
        {
            _resolved.TryAdd(actionId, ProposedActionStatus.TimedOut);
        }
    }

    /// <summary>Posts allow-once or deny to the waiting run.</summary>
    public async Task<(ProposedActionStatus Status, bool Success, string? Message)> ResolveAsync(
        string actionId, bool approve, CancellationToken ct)
    {
        if (TryGet(actionId) is not { } runId)
        {
            return (TryGetResolvedStatus(actionId) ?? ProposedActionStatus.TimedOut, false, "This Hermes approval is no longer waiting.");
        }

        var posted = await api.PostApprovalAsync(runId, approve ? "once" : "deny", ct).ConfigureAwait(false);
        if (!posted.Success)
        {
            logger.LogWarning("Hermes approval {ActionId} of run {RunId} was not accepted: {Message}", actionId, runId, posted.Error!.Message);
            return (ProposedActionStatus.PendingApproval, false, posted.Error.Message);
        }

        var status = approve ? ProposedActionStatus.Executed : ProposedActionStatus.Denied;
        _resolved[actionId] = status;
        _held.TryRemove(actionId, out _);
        return (status, true, approve ? "Approved once; the Hermes run continues." : "Denied; Hermes will not run it.");
    }
}
