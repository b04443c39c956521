/*
 * JSON state record with snake_case names. Left unset, Version is 1 and Status is "pending", while
 * Schema and both timestamps are null. Status is a plain string, so deserialized values are not
 * limited to the three constants.
 */
using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.State;

public sealed record TrayExtensionStateFile
{
    public const string SchemaUrl = "https://norvano.com/schemas/tray-extension/v1.json";

    public const string StatusPending = "pending";

    public const string StatusCompleted = "completed";

    public const string StatusDismissed = "dismissed";

    [JsonPropertyName("schema")]
    public string Schema { get; init; }

    [JsonPropertyName("version")]
    public int Version { get; init; } = 1;

    [JsonPropertyName("status")]
    public string Status { get; init; } = StatusPending;

    [JsonPropertyName("created_at")]
    public string CreatedAt { get; init; }

    [JsonPropertyName("updated_at")]
    public string UpdatedAt { get; init; }
}
