/*
 * Immutable result of a text read, holding the canonical path, content and size.
 */
namespace NorvaNo.Contracts.Tools;

public sealed record ReadTextResponse
{
    public required string CanonicalPath { get; init; }
    public required string Content { get; init; }
    public long SizeBytes { get; init; }
}
