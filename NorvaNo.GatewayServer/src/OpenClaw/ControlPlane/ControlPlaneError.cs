using System.Text.Json.Serialization;

namespace NorvaNo.GatewayServer.OpenClaw.ControlPlane;

/// <summary>
/// OpenClaw's error envelope on a <c>type: "res"</c> frame when
/// <c>ok: false</c>. The gateway uses the same shape for authentication and
/// operational rejections — a stable <c>CODE</c> constant, a marker for
/// whether retrying the same call could succeed, and a human-readable
/// message. Callers act on <c>Code</c>; the message is display text.
/// </summary>
public sealed record ControlPlaneError
{
    /// <summary>
    /// Defaults to "UNKNOWN" when the gateway omits the code, so callers that branch on Code never
    /// see null.
    /// </summary>
    [JsonPropertyName("code")]       public string  Code      { get; init; } = "UNKNOWN";
    [JsonPropertyName("message")]    public string? Message   { get; init; }
    [JsonPropertyName("details")]    public string? Details   { get; init; }
    /// <summary>
    /// Nullable so that "not stated" stays distinct from an explicit false.
    /// </summary>
    [JsonPropertyName("retryable")]  public bool?   Retryable { get; init; }
    /// <summary>Null leaves the wait to the caller; otherwise milliseconds before a retry.</summary>
    [JsonPropertyName("retryAfterMs")] public int? RetryAfterMs { get; init; }
}
