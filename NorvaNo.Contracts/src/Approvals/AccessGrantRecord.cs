namespace NorvaNo.Contracts.Approvals;

/// <summary>
/// Durable "Allow always" for an exact access identity: <see cref="Kind"/>
/// says what is unlocked and <see cref="Target"/> for which identity; process
/// and workspace grants additionally carry a strength tier.
/// </summary>
public sealed record AccessGrant
{
    /// <summary>The kind of access this grant unlocks.</summary>
    public required AccessGrantKind Kind { get; init; }

    /// <summary>The granted target — a host for network, the lexically normalized program path for process, or the normalized canonical workspace path for workspace.</summary>
    public required string Target { get; init; }

    /// <summary>How long the grant survives. Defaults to a single-execution grant (<see cref="AccessGrantScope.Once"/>).</summary>
    public AccessGrantScope Scope { get; init; } = AccessGrantScope.Once;

    /// <summary>The program strength rung — <see langword="null"/> for every non-process grant.</summary>
    public ProcessGrantTier? ProcessTier { get; init; }

    /// <summary>The workspace strength ceiling — <see langword="null"/> for every non-workspace grant.</summary>
    public WorkspaceGrantTier? WorkspaceTier { get; init; }

    /// <summary>Fingerprint of the workspace identity the grant was confirmed for; <see langword="null"/> when none was recorded.</summary>
    public string? WorkspaceIdentityFingerprint { get; init; }

    /// <summary>The program's executable path, if any.</summary>
    public string? ProgramPath { get; init; }

    /// <summary>SHA-256 of the program file's own bytes, binding a process grant to the exact build that was approved.</summary>
    public string? ProgramHash { get; init; }

    /// <summary>An optional argument matching rule for the program's command line.</summary>
    public string? ArgConstraint { get; init; }
}
