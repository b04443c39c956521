namespace NorvaNo.Contracts.Approvals;

/// <summary>
/// Process <c>host.system.run</c> allow-always tiers. OpenClaw persists
/// node-bound argv under the v2 wire key; the tier field name stays
/// norvano-native.
/// </summary>
public enum ProcessGrantTier
{
    /// <summary>Exact argv vector (v2 wire value <c>process:exec</c>), default for grow-future rows.</summary>
    ExactArgv = 0,

    /// <summary>Any-args binding (v2 wire value <c>process:exec-any-args</c>).</summary>
    AnyArgs = 1,
}
