/*
 * Tool call payload, an ApiDto naming the tool, the action and string arguments, with an optional
 * AgentId.
 */
using NorvaNo.Contracts.Api;

namespace NorvaNo.Contracts.Tools;

public sealed record ToolRequest : ApiDto
{
    public required ToolCategory Tool { get; init; }
    public required ToolAction Action { get; init; }
    public required IReadOnlyDictionary<string, string> Arguments { get; init; }
    public string? AgentId { get; init; }
}
