using Microsoft.Extensions.Logging;

namespace NorvaNo.Core;

/// <summary>Starts <c>gateway/NorvaNo.GatewayServer</c>; it listens on loopback at the port in its bootstrap.</summary>
internal sealed class GatewayLauncher : CoreServiceLauncher
{
    public GatewayLauncher(string dataRoot, int port, ILogger? logger)
        : base(dataRoot, "gateway", "NorvaNo.GatewayServer", logger)
    {
    }
}
