/*
 * Abstract base for API records: version defaults to "1.0", the timestamp to UTC construction
 * time, and the correlation id must be set.
 */
namespace NorvaNo.Contracts.Api;

public abstract record ApiDto
{
    public string ApiVersion { get; init; } = "1.0";

    public required string CorrelationId { get; init; }

    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;
}
