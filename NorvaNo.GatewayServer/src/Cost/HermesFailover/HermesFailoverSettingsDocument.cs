using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.GatewayServer.Cost.HermesFailover;

/// <summary>
/// On-disk schema for the gateway-owned Hermes failover policy document
/// (<c>~/.launchpad/cost/hermes-failover.v1.yaml</c>). The gateway is the sole writer and
/// the sole reader: agents do not consume this document directly, so it is never exported to
/// the managed workspace — only the artifact the gateway projects into userspace
/// (<c>~/.hermes/config.yaml</c>) is observed.
/// </summary>
public sealed record HermesFailoverSettingsDocument
{
    /// <summary>Schema identifier persisted alongside the document; never relied on for routing.</summary>
    public string Schema { get; init; } = "hermes-failover/v1";

    /// <summary>Master LaunchPad switch: whether ranked fallback chains are injected at all.</summary>
    public bool EnableFailover { get; init; }

    /// <summary>The <c>agent.api_max_retries</c> value to write; <c>null</c> preserves the Hermes default (3).</summary>
    public int? ApiMaxRetries { get; init; }

    /// <summary>The main model fallback chain (the user's manual priority ordering).</summary>
    public IReadOnlyList<HermesFallbackEntry> MainChain { get; init; } = Array.Empty<HermesFallbackEntry>();

    /// <summary>Per-auxiliary-task chains, keyed by the exact Hermes task name.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<HermesFallbackEntry>> AuxChains { get; init; } =
        new Dictionary<string, IReadOnlyList<HermesFallbackEntry>>(StringComparer.Ordinal);

    /// <summary>Per-provider credential rotation strategy, keyed by provider id.</summary>
    public IReadOnlyDictionary<string, string> CredentialPoolStrategies { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>How the fallback chains are ordered when projected.</summary>
    public ChainOrderingMode Ordering { get; init; } = ChainOrderingMode.AsConfigured;

    /// <summary>Planner-derived top-level secret names (String Rack owned slots) the plan references.</summary>
    public IReadOnlyList<HermesFailoverOwnedKey> OwnedKeys { get; init; } = Array.Empty<HermesFailoverOwnedKey>();

    /// <summary>When the document was last written.</summary>
    public DateTimeOffset UpdatedAt { get; init; }

    /// <summary>Returns the normalized plan to project into <c>~/.hermes/config.yaml</c>.</summary>
    public HermesFailoverPlan ToPlan()
    {
        // OwnedKeys and UpdatedAt are not carried into the plan, so the plan holds only the policy
        // that is projected. The chains and the two dictionaries are passed by reference rather
        // than copied, so the plan and this document share the same collection instances.
        // EnableFailover becomes Enabled, so a disabled document still carries its chains, retries
        // and strategies in the plan.
        return new HermesFailoverPlan
        {
            Enabled = EnableFailover,
            ApiMaxRetries = ApiMaxRetries,
            MainChain = MainChain,
            AuxChains = AuxChains,
            CredentialPoolStrategies = CredentialPoolStrategies,
            Ordering = Ordering,
        };
    }
}
