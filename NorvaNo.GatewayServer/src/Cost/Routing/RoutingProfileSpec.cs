using NorvaNo.Contracts.Cost;

namespace NorvaNo.GatewayServer.Cost.Routing;

/// <summary>
/// How a routing profile treats the agent's configured BASELINE model per
/// tier. Read independently by resolution; no new edge in the state
/// graph. A normalization profile (e.g. Aggressive) must never leak
/// into the runtime hint.
/// </summary>
/// <param name="Kind">Discriminator.</param>
/// <param name="KeepBaselineAsPrimary">
/// Conservative: the baseline stays the primary lever; the chain only
/// appends a (possibly empty) secondary fallback.
/// </param>
/// <param name="CapAtBaseline">
/// True for Balanced: from the chain's usable
/// entries only those whose <b>provider</b> the agent configured are taken.
/// A model merely named as a baseline FALLBACK also counts (otherwise commonly
/// true Balanced output would collapse, since baselines rarely double as
/// chain fallbacks) — but never a model the agent didn't configure. Aggressive
/// repairs a
/// degenerate baseline and synthesizes a native recommended chain, AND may
/// choose a provider the agent never configured
/// (<b>accepted cap exception</b>, decided 2026-05-22): at a 40%+ MiniMax
/// price cut it self-heals an agent that kept its old OpenAI config.
/// Aggressive output is explicitly normalized-model; it is safe only because
/// it still passes the provider-group credential gate
/// (<see cref="Credentials.ProviderCredentialGate"/>), resolves to a key
/// actually present in the env store, and feeds the managed runtime layer in
/// the two-layer "preferred model" config mode — the bespoke
/// <c>agents.hint</c> per-call hint was retired and is no longer written.
/// </param>
/// <param name="MaxFallbacks">Chain ring cap. Aggressive: effectively unbounded.</param>
public sealed record RoutingProfileSpec
{
    /// <summary>Discriminator.</summary>
    public required TierRoutingProfile Kind { get; init; }

    /// <summary>See type docs.</summary>
    public required bool KeepBaselineAsPrimary { get; init; }

    /// <summary>See type docs.</summary>
    public required bool CapAtBaseline { get; init; }

    /// <summary>See type docs.</summary>
    public required int MaxFallbacks { get; init; }
}
