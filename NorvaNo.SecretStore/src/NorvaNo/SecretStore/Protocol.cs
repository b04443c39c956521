/*
 * Define the single-line JSON messages for a resolve exchange: a request names a protocol version,
 * a provider and ids, and a response maps string keys to values and, optionally, to error
 * messages. The source-generated context serializes both records without runtime reflection.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorvaNo.SecretStore;

/// <summary>Resolve request (single line of JSON).</summary>
internal sealed record ResolveRequest(
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("provider")] string Provider,
    [property: JsonPropertyName("ids")] string[] Ids);

/// <summary>Resolve response (single line of JSON).</summary>
internal sealed record ResolveResponse(
    [property: JsonPropertyName("values")] Dictionary<string, string> Values,
    [property: JsonPropertyName("errors")] Dictionary<string, ResolveError>? Errors)
{
    /// <summary>
    /// Outside the positional parameters, so it defaults to 1, and a response whose JSON lacks the
    /// field reads as version 1.
    /// </summary>
    [JsonPropertyName("protocolVersion")]
    public int ProtocolVersion { get; init; } = 1;
}

/// <summary>
/// Holds one message for an entry of the nullable Errors dictionary.
/// </summary>
internal sealed record ResolveError(
    [property: JsonPropertyName("message")] string Message);

/// <summary>Source-generated JSON context for AOT compatibility.</summary>
[JsonSerializable(typeof(ResolveRequest))]
[JsonSerializable(typeof(ResolveResponse))]
internal sealed partial class ResolveJsonContext : JsonSerializerContext;
