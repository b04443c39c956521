/*
 * Holds the settings an OpenClawGatewayConnection is built with: requested scopes, optional caps,
 * handshake and call timeouts, two behaviour flags, and a hello callback.
 */
using System.Net.WebSockets;
using System.Text.Json;
using NorvaNo.Common;
using NorvaNo.GatewayServer.Configuration;
using Microsoft.Extensions.Options;

namespace NorvaNo.GatewayServer.OpenClaw.ControlPlane;

internal sealed record OpenClawGatewayConnectionOptions
{
    public required IReadOnlyList<string> Scopes { get; init; }
    public IReadOnlyList<string>? Caps { get; init; }
    public TimeSpan HandshakeTimeout { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan CallTimeout { get; init; } = TimeSpan.FromSeconds(15);
    public bool HonorRetryAfter { get; init; }
    public bool EnableIdleTimeout { get; init; }
    /// <summary>
    /// Receives the hello payload and the granted scope list; the client uses it to warn about
    /// missing admin.
    /// </summary>
    public Action<ControlPlaneHelloOk, IReadOnlyList<string>>? OnHelloOk { get; init; }
}
