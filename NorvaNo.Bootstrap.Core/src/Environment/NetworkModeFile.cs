namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// The chosen network mode, <c>&lt;data&gt;/config/network-mode.json</c>. An absent or
/// unreadable file reads as Local-only on the local port.
/// </summary>
public static class NetworkModeFile
{
    public const string FileName = "network-mode.json";
    public const int DefaultLocalPort = 5101;

    public static string GetPath(string dataDirectory) => ConfigJsonFile.GetPath(dataDirectory, FileName);

    public static NetworkModeRecord Read(string dataDirectory) =>
        ConfigJsonFile.TryRead<NetworkModeRecord>(dataDirectory, FileName)
        ?? new NetworkModeRecord(GatewayNetworkMode.LocalOnly, DefaultLocalPort);

    public static void Write(string dataDirectory, GatewayNetworkMode mode, int publicPort) =>
        ConfigJsonFile.Write(dataDirectory, FileName, new NetworkModeRecord(mode, publicPort));
}
