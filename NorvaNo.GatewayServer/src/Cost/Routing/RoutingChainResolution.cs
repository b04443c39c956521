namespace NorvaNo.GatewayServer.Cost.Routing;

/// <summary>
/// The outcome of composing an agent-level routing chain for a profile: a base model plus its
/// fallback chain, and any warnings raised while composing it.
/// </summary>
public sealed record RoutingChainResolution
{
    /// <summary>The agent's base model; null when no chain was composed.</summary>
    public string? Primary { get; init; }

    /// <summary>The agent's fallback models behind <see cref="Primary"/>, in order; empty when composition failed.</summary>
    public IReadOnlyList<string> Fallbacks { get; init; } = Array.Empty<string>();

    /// <summary>Operator-facing warnings from composition (e.g. why no chain could be composed).</summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    /// <summary>True when OpenClaw's live, serveable model set could be read to build chain members from.</summary>
    public bool ServeableSetAvailable { get; init; }

    /// <summary>True when a chain was composed.</summary>
    public bool HasChain => !string.IsNullOrWhiteSpace(Primary);
}
