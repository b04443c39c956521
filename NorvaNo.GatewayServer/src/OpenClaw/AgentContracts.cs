/*
 * Immutable records describe agent status, OpenClaw install plans and install or configure
 * requests, all built with object initializers. Required members must be set at construction, and
 * the rest fall back to defaults. AgentsStatusResult wraps a list of AgentStatusEntry, each of
 * which holds one AgentStatusResult.
 */
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.GatewayServer.OpenClaw;

public sealed record AgentStatusResult
{
    public required string Status { get; init; }

    public required OpenClawInstallMode InstallMode { get; init; }

    public required OpenClawIntegrationState State { get; init; }

    public string? RuntimeUrl { get; init; }

    public string? UiUrl { get; init; }

    /// <summary>
    /// Defaults to an empty array rather than null, so callers can enumerate it without a null
    /// check.
    /// </summary>
    public IReadOnlyList<string> DegradedReasons { get; init; } = Array.Empty<string>();

    public string? Version { get; init; }

    /// <summary>
    /// Holds "openclaw" unless an initializer supplies another agent name.
    /// </summary>
    public string Agent { get; init; } = "openclaw";

    /// <summary>
    /// Set to the current UTC time when the record is created, unless an initializer overrides it.
    /// </summary>
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;
}

public sealed record AgentStatusEntry
{
    public required string Agent { get; init; }

    public required bool IsDefault { get; init; }

    public required AgentStatusResult Status { get; init; }
}

public sealed record AgentsStatusResult
{
    public required string DefaultAgent { get; init; }

    public IReadOnlyList<AgentStatusEntry> Agents { get; init; } = Array.Empty<AgentStatusEntry>();
}

public sealed record InstallPlanStep
{
    public required int Order { get; init; }

    public required string Description { get; init; }

    public required string Command { get; init; }

    /// <summary>
    /// False unless set.
    /// </summary>
    public bool RequiresElevation { get; init; }
}

public sealed record OpenClawInstallPlan
{
    public required OpenClawInstallMode Mode { get; init; }

    public required IReadOnlyList<InstallPlanStep> Steps { get; init; }

    public IReadOnlyList<string> Prerequisites { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}

public sealed record OpenClawInstallRequest
{
    public required OpenClawInstallMode Mode { get; init; }

    /// <summary>
    /// False unless set.
    /// </summary>
    public bool DryRun { get; init; }
}

public sealed record AgentConfigureRequest
{
    /// <summary>
    /// Both members are optional and stay null when omitted.
    /// </summary>
    public string? GatewayUrl { get; init; }

    public string? ConfigPath { get; init; }
}
