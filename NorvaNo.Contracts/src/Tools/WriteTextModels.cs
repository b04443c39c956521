/*
 * Request and response records for writing text to a path, with optional appending and an optional
 * encoding name.
 */
namespace NorvaNo.Contracts.Tools;

public sealed record WriteTextRequest
{
    public required string Path { get; init; }
    public required string Content { get; init; }
    public bool Append { get; init; }
    public string? Encoding { get; init; }
}

public sealed record WriteTextResponse
{
    public required string CanonicalPath { get; init; }
    public long BytesWritten { get; init; }
}
