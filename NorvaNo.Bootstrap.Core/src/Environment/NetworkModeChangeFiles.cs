namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// The outcome of the last network-mode change, <c>&lt;data&gt;/config/network-mode-result.json</c>,
/// which Settings shows.
/// </summary>
public static class NetworkModeChangeFiles
{
    public const string ResultFileName = "network-mode-result.json";

    public static void WriteResult(string dataDirectory, NetworkModeApplyResult result) =>
        ConfigJsonFile.Write(dataDirectory, ResultFileName, result);
}
