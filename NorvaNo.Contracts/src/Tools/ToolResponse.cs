/*
 * Tool call result, an ApiDto. Only Success is required, and the tool and action may be left null.
 */
using NorvaNo.Contracts.Api;

namespace NorvaNo.Contracts.Tools;

public sealed record ToolResponse : ApiDto
{
    public required bool Success { get; init; }
    public string? Output { get; init; }
    public string? Error { get; init; }
    public ToolCategory? Tool { get; init; }
    public ToolAction? Action { get; init; }
}
