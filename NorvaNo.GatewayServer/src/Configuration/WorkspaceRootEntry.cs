namespace NorvaNo.GatewayServer.Configuration;

/// <summary>One whitelisted workspace folder in workspace-policy.json.</summary>
public sealed record WorkspaceRootEntry
{
    public required string Path { get; init; }
    public string? Label { get; init; }
    public DateTimeOffset AddedAt { get; init; }
    public bool WriteTrusted { get; init; }
    public string Source { get; init; } = "manual";
    /// <summary>The folder's identity when it was added; entries without one are dropped on read.</summary>
    public string? IdentityFingerprint { get; init; }
}
