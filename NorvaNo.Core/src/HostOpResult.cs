namespace NorvaNo.Core;

/// <summary>Result of an agent host lifecycle operation.</summary>
public sealed record HostOpResult
{
    public required bool Success { get; init; }
    public string? Message { get; init; }
    public string? Error { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}
