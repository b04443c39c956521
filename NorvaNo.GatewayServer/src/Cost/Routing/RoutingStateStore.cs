namespace NorvaNo.GatewayServer.Cost.Routing;

/// <summary>
/// In-memory orchestrator state (runtime only, never persisted — the desired
/// state is the <c>cost.routing</c> settings key): per-agent applied
/// values + pre-override memory for revert, the server-wide chain summary,
/// and an adjustment log (in-store, not the network Incidents surface).
/// </summary>
public sealed class RoutingStateStore
{
    /// <summary>Adjustment log cap.</summary>
    private const int MaxAdjustmentLog = 100;

    private readonly object _lock = new();
    /// <summary>
    /// Keys compare ordinally, so agent ids that differ only in case are tracked as separate
    /// agents.
    /// </summary>
    private readonly Dictionary<string, RoutingAgentState> _agents = new(StringComparer.Ordinal);
    private readonly LinkedList<RoutingAdjustment> _log = new();
    private RoutingChainStatus _chain = new();

    /// <summary>Gets the agent state, creating it on first use.</summary>
    public RoutingAgentState GetOrCreate(string agentId)
    {
        lock (_lock)
        {
            if (!_agents.TryGetValue(agentId, out RoutingAgentState? state))
            {
                // The returned instance is the live shared object, not a copy. Changes made to it
                // happen outside this lock.
                state = new RoutingAgentState { AgentId = agentId };
                _agents[agentId] = state;
            }

            return state;
        }
    }

    /// <summary>Records an applied adjustment (newest-first, capped).</summary>
    public void RecordAdjustment(RoutingAdjustment entry)
    {
        lock (_lock)
        {
            _log.AddFirst(entry);
            // New entries go to the front, so trimming from the back drops the oldest. The log
            // then holds at most 100 entries, for example 101 entries become 100.
            while (_log.Count > MaxAdjustmentLog)
            {
                _log.RemoveLast();
            }
        }
    }

    /// <summary>Sets the last computed chain summary.</summary>
    public void SetChain(RoutingChainStatus chain)
    {
        lock (_lock)
        {
            _chain = chain;
        }
    }

    /// <summary>Current chain summary.</summary>
    public RoutingChainStatus Chain()
    {
        lock (_lock)
        {
            return _chain;
        }
    }

    /// <summary>Newest adjustments (bounded).</summary>
    public IReadOnlyList<RoutingAdjustment> RecentAdjustments(int max = 25)
    {
        lock (_lock)
        {
            // The list is built under the lock so the caller can enumerate it freely. A max of
            // zero or less yields an empty list.
            return [.. _log.Take(max)];
        }
    }

    /// <summary>Snapshot of all agents' applied state (for the status surface).</summary>
    public IReadOnlyList<RoutingAgentStatus> AgentStatuses()
    {
        lock (_lock)
        {
            // AppliedValues is copied under the lock so the returned snapshot does not change when
            // the agent state is later mutated or cleared.
            return [.. _agents.Values.Select(s => new RoutingAgentStatus
            {
                AgentId = s.AgentId,
                LastChangeAt = s.LastChangeAt,
                // Namespace excluded: the pre-image keys carry the
                // engine fingerprint (an API + engine version inventory).
                AppliedValues = new Dictionary<string, string>(s.AppliedValues, StringComparer.Ordinal),
            })];
        }
    }

    /// <summary>
    /// Lists the agent states that still hold overrides: used by rollback
    /// so the caller can restore them.
    /// </summary>
    public IReadOnlyList<RoutingAgentState> DrainForRevert()
    {
        lock (_lock)
        {
            // This only lists the agents and does not clear them. The caller restores these, then
            // calls ResetApplied, which empties the overrides.
            return [.. _agents.Values.Where(a => a.HasOverrides)];
        }
    }

    /// <summary>Clears all in-memory routing state (after a revert).</summary>
    public void ResetApplied()
    {
        lock (_lock)
        {
            foreach (RoutingAgentState state in _agents.Values)
            {
                state.AppliedValues.Clear();
                state.PreOverrideValues.Clear();
                state.LastChangeAt = null;
            }

            // The chain goes back to empty, with a null Primary and no fallbacks or warnings,
            // while agent entries themselves stay in the map.
            _chain = new RoutingChainStatus();
        }
    }
}
