using System.Net;

namespace NorvaNo.GatewayServer.Authentication;

/// <summary>
/// Provides authentication utilities that are only valid on the loopback interface.
/// These utilities are used by the endpoints that must never be reachable from a remote client.
/// </summary>
public static class LoopbackGuard
{
    /// <summary>
    /// Returns true when the supplied address is a loopback address (127.0.0.1 or ::1).
    /// </summary>
    public static bool IsLoopback(IPAddress? remoteAddress)
    {
        if (remoteAddress == null)
            return false;

        return IPAddress.IsLoopback(remoteAddress);
    }

    /// <summary>
    /// Returns true when the current request originates from the loopback interface.
    /// </summary>
    public static bool IsLoopbackRequest(HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Docker publishes host traffic through the bridge gateway, so the peer can be a private
        // bridge address even though the browser addressed localhost.
        return IsLoopback(context.Connection.RemoteIpAddress) || IsDockerPublishedLocalhostRequest(context);
    }

    /// <summary>
    /// Enforces the loopback boundary for MCP HTTP. Returns null when the request is allowed,
    /// otherwise a 403 JSON result.
    /// </summary>
    public static Microsoft.AspNetCore.Http.IResult? EnforceLoopback(HttpContext context)
    {
        if (IsLoopbackRequest(context))
            return null;

        return Microsoft.AspNetCore.Http.Results.Json(new
        {
            error = "This endpoint is only accessible from localhost."
        }, statusCode: StatusCodes.Status403Forbidden);
    }

    /// <summary>
    /// Recognize the packet shape Docker publishes for a host browser: loopback authority,
    /// private bridge-gateway peer and private bridge-local destination.
    /// </summary>
    private static bool IsDockerPublishedLocalhostRequest(HttpContext context)
    {
        var remote = context.Connection.RemoteIpAddress;
        var local = context.Connection.LocalIpAddress;
        if (remote is null || local is null)
            return false;

        return IsLocalhostHost(context.Request.Host.Host) &&
               IsPrivateBridgeAddress(remote) &&
               IsPrivateBridgeAddress(local) &&
               IsInterfaceGateway(remote, local);
    }

    private static bool IsInterfaceGateway(IPAddress remote, IPAddress local)
    {
        if (remote.IsIPv4MappedToIPv6) remote = remote.MapToIPv4();
        if (local.IsIPv4MappedToIPv6) local = local.MapToIPv4();

        foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            var props = nic.GetIPProperties();
            var ownsLocal = false;
            foreach (var unicast in props.UnicastAddresses)
            {
                if (unicast.Address.Equals(local)) { ownsLocal = true; break; }
            }
            if (!ownsLocal) continue;

            foreach (var gateway in props.GatewayAddresses)
            {
                if (gateway.Address.Equals(remote)) return true;
            }
        }

        return false;
    }

    private static bool IsLocalhostHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return false;
        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)) return true;
        return IPAddress.TryParse(host, out var parsed) && IPAddress.IsLoopback(parsed);
    }

    private static bool IsPrivateBridgeAddress(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();

        if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            var b = address.GetAddressBytes();
            return b[0] == 10 ||
                   (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
                   (b[0] == 192 && b[1] == 168) ||
                   (b[0] == 169 && b[1] == 254);
        }

        if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
        {
            var b = address.GetAddressBytes();
            return address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || (b[0] & 0xfe) == 0xfc;
        }

        return false;
    }
}
