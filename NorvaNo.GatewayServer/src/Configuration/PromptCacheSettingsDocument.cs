using NorvaNo.GatewayServer.Cost;
using NorvaNo.GatewayServer.Cost.PromptCache;

namespace NorvaNo.GatewayServer.Configuration;

/// <summary>
/// Operator-managed prompt-cache strategy settings. Persisted as <c>prompt-cache.json</c>
/// alongside <c>network-policy.json</c> in the gateway data directory; records are init-only.
/// </summary>
/// <remarks>
/// These settings control gateway-level cache strategy, not billing. Settings live here, not in
/// appsettings.json, because operators change them at runtime via the admin surface and a change
/// must not require a restart.
/// </remarks>
public sealed record PromptCacheSettingsDocument
{
    /// <summary>
    /// Written with each document; the store never checks the value on read.
    /// </summary>
    public string Schema { get; init; } = "prompt-cache/v1";

    /// <summary>How aggressively the gateway pursues the prompt cache.</summary>
    public PromptCacheMode Mode { get; init; }

    /// <summary>
    /// Retention tier when <see cref="Mode"/> is <see cref="PromptCacheMode.Manual"/>; ignored otherwise.
    /// Null until the operator sets it.
    /// </summary>
    public CacheRetentionTier? ManualRetention { get; init; }

    /// <summary>Whether cache keep-warm pings may run when their own gates also allow them.</summary>
    public bool KeepWarmEnabled { get; init; }

    /// <summary>
    /// Global kill switch — when engaged, the gateway never emits cache directives and keep-warm stays
    /// off regardless of <see cref="Mode"/>. Orthogonal to mode (see <see cref="PromptCachePolicy"/>).
    /// </summary>
    public bool KillSwitchEngaged { get; init; }

    /// <summary>
    /// Not set by the store; whatever the caller supplies is saved as is, and a missing value reads
    /// back as the default DateTimeOffset.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; init; }
}
