using System.Text.Json.Nodes;

namespace NorvaNo.GatewayServer.Cost.Routing;

/// <summary>
/// Gateway's own record of one agent's routing overrides: which OpenClaw paths it overrode for an
/// active routing preset, each path's value before the override, the value Gateway applied, and when
/// it last changed.
/// </summary>
public sealed class RoutingAgentState
{
    /// <summary>The agent carrying the overrides.</summary>
    public required string AgentId { get; init; }

    /// <summary>OpenClaw path → value before the override.</summary>
    public Dictionary<string, JsonNode?> PreOverrideValues { get; } = new(StringComparer.Ordinal);

    /// <summary>OpenClaw path → the value Gateway applied.</summary>
    public Dictionary<string, string> AppliedValues { get; } = new(StringComparer.Ordinal);

    /// <summary>When the overrides last changed; null when they never have.</summary>
    public DateTimeOffset? LastChangeAt { get; set; }

    /// <summary>True while at least one override is carried.</summary>
    public bool HasOverrides => AppliedValues.Count > 0;
}
