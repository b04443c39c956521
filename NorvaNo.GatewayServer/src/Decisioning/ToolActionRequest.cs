namespace NorvaNo.GatewayServer.Decisioning;

/// <summary>An agent's tool request: its correlation id, what it says it wants, and the raw parameters.</summary>
public sealed record ToolActionRequest
{
    public string CorrelationId { get; init; } = string.Empty;
    public string? Intent { get; init; }
    public Dictionary<string, string> Parameters { get; init; } = new(StringComparer.Ordinal);
}
