namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>Who may reach the NorvaNo gateway: this machine only, or the network (Server Mode).</summary>
public enum GatewayNetworkMode
{
    LocalOnly,
    Server,
}
