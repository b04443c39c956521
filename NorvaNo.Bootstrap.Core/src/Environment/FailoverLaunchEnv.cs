using System.Text.Json;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// The operator's explicit overrides of the OpenClaw wrapper failover tuning, read from
/// <c>&lt;data&gt;/failover-settings.json</c> (<c>skipTtlMsOverride</c>,
/// <c>sdkRetryMaxWaitSecondsOverride</c>). Absent values keep the wrapper defaults.
/// </summary>
public static class FailoverLaunchEnv
{
    public const string FileName = "failover-settings.json";

    public readonly record struct Values(long? SkipTtlMs, long? SdkRetryMaxWaitSeconds);

    public static Values Read() => Read(OpenClawService.GetNorvaNoDataDirectory());

    public static Values Read(string dataDir)
    {
        var path = Path.Combine(dataDir, FileName);
        try
        {
            if (!File.Exists(path))
                return default;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            return new Values(
                ReadLong(doc.RootElement, "skipTtlMsOverride"),
                ReadLong(doc.RootElement, "sdkRetryMaxWaitSecondsOverride"));
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // An unreadable file keeps the wrapper defaults.
            return default;
        }
    }

    private static long? ReadLong(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object
        && root.TryGetProperty(name, out var el)
        && el.ValueKind == JsonValueKind.Number
        && el.TryGetInt64(out var value)
            ? value
            : null;
}
