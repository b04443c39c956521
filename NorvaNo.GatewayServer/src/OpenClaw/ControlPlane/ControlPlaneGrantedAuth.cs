using System.Text.Json.Serialization;

namespace NorvaNo.GatewayServer.OpenClaw.ControlPlane;

/// <summary>What hello-ok grants: the role and the scopes actually given.</summary>
public sealed record ControlPlaneGrantedAuth
{
    [JsonPropertyName("role")]   public string? Role { get; init; }
    [JsonPropertyName("scopes")] public IReadOnlyList<string>? Scopes { get; init; }
}
