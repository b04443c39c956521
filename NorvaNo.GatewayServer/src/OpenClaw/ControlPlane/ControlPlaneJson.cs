using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorvaNo.GatewayServer.OpenClaw.ControlPlane;

/// <summary>
/// The control-plane socket speaks JSON. These
/// defaults match what the gateway emits — camelCase property names, case-insensitive
/// reading, and nulls left out on send. Keeping it in one place means the envelope
/// parser, the op payloads, and health probing all agree on the wire form.
/// </summary>
internal static class ControlPlaneJson
{
    /// <summary>
    /// Shared by every serializer call on the socket; changing any setting here changes the wire
    /// form for all of them at once. Case-insensitive reading lets the frame parse even if the
    /// gateway's casing differs from the explicit names below.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}

/// <summary>
/// One decoded inbound frame, before the operation layer has decided what to
/// do with it. Left narrow on purpose — the operation layer reads
/// <c>.Type</c> first and then refines from <c>.Payload</c> once it knows
/// which operation the frame belongs to.
/// </summary>
internal sealed record ControlPlaneInboundFrame
{
    /// <summary>
    /// Explicit names pin the wire keys regardless of the naming policy. Every field is nullable,
    /// so a frame missing any of them still deserializes.
    /// </summary>
    [JsonPropertyName("type")]                   public string? Type    { get; init; }
    [JsonPropertyName("id")]                     public string? Id      { get; init; }
    [JsonPropertyName("ok")]                     public bool?   Ok      { get; init; }
    /// <summary>
    /// A non-nullable JsonElement: when "payload" is absent it keeps its default, whose ValueKind
    /// is Undefined, so check that before reading it.
    /// </summary>
    [JsonPropertyName("payload")]                public System.Text.Json.JsonElement Payload { get; init; }
    /// <summary>
    /// Null unless the frame carried an error object, typically on a response with ok false.
    /// </summary>
    [JsonPropertyName("error")]                  public ControlPlaneError? Error { get; init; }
    [JsonPropertyName("event")]                  public string? Event   { get; init; }
}
