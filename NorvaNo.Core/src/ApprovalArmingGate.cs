namespace NorvaNo.Core;

/// <summary>
/// Arms each approval decision only after it has been on screen for <see cref="ArmingDelay"/>, so
/// a click aimed at something else cannot land on a freshly rendered card; a decision is honoured
/// once. State is kept per decision key (approval id plus action hash) across re-renders.
/// </summary>
public sealed class ApprovalArmingGate
{
    public static readonly TimeSpan ArmingDelay = TimeSpan.FromMilliseconds(750);

    private readonly object _gate = new();
    private readonly Dictionary<string, DateTime> _firstRendered = new(StringComparer.Ordinal);
    private readonly HashSet<string> _honoured = new(StringComparer.Ordinal);

    public static string DecisionKey(string approvalId, string? canonicalActionHash)
        => approvalId + "|" + (canonicalActionHash ?? string.Empty);

    /// <summary>
    /// Records the decisions now rendered: new keys start their delay, keys still present keep
    /// theirs, keys no longer present are forgotten.
    /// </summary>
    public void SyncRenderedDecisions(IEnumerable<string> decisionKeys)
    {
        var now = DateTime.UtcNow;
        lock (_gate)
        {
            var current = decisionKeys.ToHashSet(StringComparer.Ordinal);
            foreach (var stale in _firstRendered.Keys.Where(k => !current.Contains(k)).ToArray())
            {
                _firstRendered.Remove(stale);
                _honoured.Remove(stale);
            }
            foreach (var key in current)
                _firstRendered.TryAdd(key, now);
        }
    }

    /// <summary>Time left before the decision arms; zero or less once armed.</summary>
    public TimeSpan RemainingDelay(string decisionKey)
    {
        lock (_gate)
        {
            return _firstRendered.TryGetValue(decisionKey, out var first)
                ? ArmingDelay - (DateTime.UtcNow - first)
                : ArmingDelay;
        }
    }

    /// <summary>True for the first click on an armed, rendered decision; false otherwise.</summary>
    public bool TryHonourClick(string decisionKey)
    {
        lock (_gate)
        {
            return _firstRendered.TryGetValue(decisionKey, out var first)
                   && DateTime.UtcNow - first >= ArmingDelay
                   && _honoured.Add(decisionKey);
        }
    }
}
