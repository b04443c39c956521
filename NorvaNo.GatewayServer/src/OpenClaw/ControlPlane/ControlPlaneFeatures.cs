using System.Text.Json.Serialization;

namespace NorvaNo.GatewayServer.OpenClaw.ControlPlane;

/// <summary>The methods and events the gateway advertises in hello-ok.</summary>
public sealed record ControlPlaneFeatures
{
    [JsonPropertyName("methods")] public IReadOnlyList<string>? Methods { get; init; }
    [JsonPropertyName("events")]  public IReadOnlyList<string>? Events  { get; init; }
}
