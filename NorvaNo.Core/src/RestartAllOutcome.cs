namespace NorvaNo.Core;

/// <summary>
/// Outcome of the gateway-led ordered restart-all used after an upgrade:
/// gateway detached first (its port held), then the executor (no cascade), then each
/// agent brought down/up via its own bootstrap.
/// </summary>
public sealed record RestartAllOutcome
{
    /// <summary>Gateway outcome — the bounded/killed service restart or a Restart Executor attempt.</summary>
    public GatewayRestartOutcome Gateway { get; init; }

    /// <summary>Executor outcome from its native service restart; null when only gateway + agents ran.</summary>
    public ServiceRestartOutcome? Executor { get; init; }

    /// <summary>How many agentgateway-mcp-proxy (MCP bridge) processes were cleared before the gateway restart.</summary>
    public int McpBridgeKilled { get; init; }

    /// <summary>Per-agent outcomes, in the order processed.</summary>
    public IReadOnlyList<AgentRestartResult> Agents { get; init; } = Array.Empty<AgentRestartResult>();

    /// <summary>True when no pass ran because one was already in progress.</summary>
    public bool SkippedAlreadyInProgress { get; init; }
}
