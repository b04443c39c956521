using System.Text.Json.Serialization;

namespace NorvaNo.GatewayServer.Home;

/// <summary>
/// Local-first enforcement-coverage report backing the Home page. This is a
/// configuration/map report: it says which governance is wired per agent profile, never that any
/// action was blocked.
/// </summary>
/// <param name="Agents">Per-agent enforcement coverage.</param>
/// <param name="GeneratedAt">UTC timestamp the report was composed.</param>
public sealed record HomeCoverageResponse(
    [property: JsonPropertyName("agents")] IReadOnlyList<HomeCoverageAgent> Agents,
    [property: JsonPropertyName("generatedAt")] DateTimeOffset GeneratedAt);

/// <summary>
/// One agent's enforcement-coverage row.
/// </summary>
/// <param name="Agent">Agent id (e.g. <c>codex</c>).</param>
/// <param name="Surfaces">Wired enforcement surfaces for this agent.</param>
/// <param name="EnforcementReadable">True when at least one surface is present for this agent.</param>
public sealed record HomeCoverageAgent(
    [property: JsonPropertyName("agent")] string Agent,
    [property: JsonPropertyName("surfaces")] IReadOnlyList<HomeCoverageSurface> Surfaces,
    [property: JsonPropertyName("enforcementReadable")] bool EnforcementReadable);

/// <summary>
/// One enforcement surface wired for an agent.
/// </summary>
/// <param name="Id">Stable surface code.</param>
/// <param name="Label">Short human label.</param>
/// <param name="GovernanceClass">How this surface governs the agent's traffic.</param>
/// <param name="Detail">One-line provenance detail for this agent.</param>
/// <param name="Source">Profile/ledger detail behind this surface.</param>
/// <param name="ManageHint">Where the operator changes or inspects this setting, or null.</param>
public sealed record HomeCoverageSurface(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("governanceClass")] string GovernanceClass,
    [property: JsonPropertyName("detail")] string Detail,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("manageHint")] string? ManageHint);
