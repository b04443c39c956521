/*
 * Records that System.Text.Json maps to and from the control-plane wire format. A request frame
 * carries an id, a method name and untyped params, and connect params nest client info, a role,
 * scopes, optional caps and a token. Every member of the hello-ok reply and policy records is
 * nullable, so fields the server leaves out read as null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace NorvaNo.GatewayServer.OpenClaw.ControlPlane;

// === SHARED WIRE DTOs ===

internal sealed record ControlPlaneRequestFrame
{
    /// <summary>
    /// Type defaults to "req", so a frame built without setting it goes out as a request.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; init; } = "req";

    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("method")]
    public required string Method { get; init; }

    /// <summary>
    /// Params is typed object?, so System.Text.Json serializes it by its runtime type, such as a
    /// ControlPlaneConnectParams instance.
    /// </summary>
    [JsonPropertyName("params")]
    public object? Params { get; init; }
}

internal sealed record ControlPlaneConnectParams
{
    /// <summary>
    /// Min and max both default to 4, so unless a caller overrides them the client offers exactly
    /// one protocol version.
    /// </summary>
    [JsonPropertyName("minProtocol")]
    public int MinProtocol { get; init; } = 4;

    [JsonPropertyName("maxProtocol")]
    public int MaxProtocol { get; init; } = 4;

    [JsonPropertyName("client")]
    public required ControlPlaneClientInfo Client { get; init; }

    [JsonPropertyName("role")]
    public string Role { get; init; } = "operator";

    [JsonPropertyName("scopes")]
    public required IReadOnlyList<string> Scopes { get; init; }

    [JsonPropertyName("caps")]
    public IReadOnlyList<string>? Caps { get; init; }

    [JsonPropertyName("auth")]
    public required ControlPlaneAuth Auth { get; init; }
}

internal sealed record ControlPlaneClientInfo
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = "gateway-client";

    /// <summary>
    /// A caller that wants no display name must set null explicitly, or "NorvaNo" is sent.
    /// </summary>
    [JsonPropertyName("displayName")]
    public string? DisplayName { get; init; } = "NorvaNo";

    [JsonPropertyName("version")]
    public required string Version { get; init; }

    [JsonPropertyName("platform")]
    public required string Platform { get; init; }

    /// <summary>
    /// Like DisplayName, Mode keeps "backend" unless a caller sets null explicitly.
    /// </summary>
    [JsonPropertyName("mode")]
    public string? Mode { get; init; } = "backend";
}

internal sealed record ControlPlaneAuth
{
    [JsonPropertyName("token")]
    public required string Token { get; init; }
}

internal sealed record ControlPlaneHelloOk
{
    /// <summary>
    /// A reply without a protocol field reads as null rather than 0.
    /// </summary>
    [JsonPropertyName("protocol")]
    public int? Protocol { get; init; }

    [JsonPropertyName("features")]
    public ControlPlaneFeatures? Features { get; init; }

    [JsonPropertyName("auth")]
    public ControlPlaneGrantedAuth? Auth { get; init; }

    [JsonPropertyName("policy")]
    public ControlPlanePolicy? Policy { get; init; }
}

internal sealed record ControlPlanePolicy
{
    /// <summary>
    /// Null here means the server sent no limit, which is distinct from a limit of 0.
    /// </summary>
    [JsonPropertyName("maxPayload")]
    public long? MaxPayload { get; init; }

    [JsonPropertyName("maxBufferedBytes")]
    public long? MaxBufferedBytes { get; init; }

    [JsonPropertyName("tickIntervalMs")]
    public int? TickIntervalMs { get; init; }
}
