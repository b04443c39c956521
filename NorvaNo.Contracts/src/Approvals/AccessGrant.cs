namespace NorvaNo.Contracts.Approvals;

/// <summary>The kind of access a standing grant unlocks.</summary>
public enum AccessGrantKind
{
    /// <summary>An app network host (<see cref="AccessGrant.Target"/> is the host).</summary>
    Network,

    /// <summary>A process spawn (<see cref="AccessGrant.Target"/> is the lexically normalized program path).</summary>
    Process,

    /// <summary>A workspace file operation (<see cref="AccessGrant.Target"/> is the normalized canonical workspace path).</summary>
    Workspace,
}

/// <summary>
/// The strength rung of a <see cref="AccessGrantKind.Process"/> standing grant.
/// </summary>
public enum ProcessGrantTier
{
    /// <summary>Any program signed by the exact signer certificate.</summary>
    ExactSigner = 0,

    /// <summary>Exact path and exact content hash.</summary>
    ExactProgram = 1,

    /// <summary>Exact path with an argument constraint, bound to the program's content hash.</summary>
    ProgramWithArgs = 2,

    /// <summary>The same file path whose content hash has changed.</summary>
    SameFileHashChanged = 3,
}

/// <summary>The strength rung of a <see cref="AccessGrantKind.Workspace"/> standing grant.</summary>
public enum WorkspaceGrantTier
{
    /// <summary>The exact canonical file path it was issued for.</summary>
    ExactFile = 0,

    /// <summary>The files directly inside the exact canonical folder it was issued for.</summary>
    FolderDirectChildrenOnly = 1,
}

/// <summary>The environment scope a standing grant is confined to.</summary>
public enum AccessGrantScope
{
    /// <summary>No environment constraint beyond identity and access mode.</summary>
    Environment = 0,

    /// <summary>Additionally confined to one workspace (<see cref="AccessGrant.WorkspaceIdentityFingerprint"/>).</summary>
    Workspace = 1,
}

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

    /// <summary>The grant's environment scope. Defaults to the broadest (<see cref="AccessGrantScope.Environment"/>).</summary>
    public AccessGrantScope Scope { get; init; } = AccessGrantScope.Environment;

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
