/*
 * Defines the client surface consumers see: connection state and its timestamps, the scopes
 * granted at handshake, events for gateway notifications and state changes, a long-running
 * RunAsync, and calls that return raw JSON or a payload decoded into T.
 */
using System.Text.Json;

namespace NorvaNo.GatewayServer.OpenClaw.ControlPlane;

/// <summary>The OpenClaw control-plane client as its consumers see it (<see cref="OpenClawControlPlaneClient"/>).</summary>
public interface IOpenClawControlPlaneClient
{
    ControlPlaneConnectionState State { get; }
    DateTimeOffset? LastConnectedAt { get; }
    DateTimeOffset? LastDisconnectedAt { get; }
    IReadOnlyList<string> GrantedScopes { get; }
    bool HasAdminScope { get; }

    event Action<string, JsonElement>? EventReceived;
    event Action<ControlPlaneConnectionState>? StateChanged;

    Task RunAsync(CancellationToken ct);

    Task<ControlPlaneResult<JsonElement>> CallAsync(string method, object? @params, CancellationToken ct);

    Task<ControlPlaneResult<T>> CallAsync<T>(string method, object? @params, CancellationToken ct) where T : class;
}
