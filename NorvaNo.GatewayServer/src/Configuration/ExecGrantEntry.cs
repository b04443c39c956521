namespace NorvaNo.GatewayServer.Configuration;

/// <summary>One exec grant: its tier (e.g. once, binary), the program, the SHA-256 of its bytes as approved and a preview of its argv.</summary>
public sealed record ExecGrantEntry
{
    public required string Tier { get; init; }
    public required string ProgramPath { get; init; }
    public string? ProgramHash { get; init; }
    public string ArgvPreview { get; init; } = string.Empty;
    public DateTimeOffset CreatedAt { get; init; }
    public string OriginTriggerSource { get; init; } = string.Empty;
}
