using System.Text.Json;
using Microsoft.Extensions.Options;

namespace NorvaNo.GatewayServer.Configuration;

/// <summary>
/// Reads &lt;data&gt;/security-posture.json, whose hardening_overrides hold the rules the operator
/// relaxed (the file OpenClawHardeningRules and HermesHardeningRules read). A missing or
/// unreadable file reads as no overrides.
/// </summary>
public sealed class SecurityPostureStore(IOptions<GatewayOptions> options)
{
    public const string FileName = "security-posture.json";

    private static readonly JsonSerializerOptions s_json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public SecurityPostureDocument Read()
    {
        var path = Path.Combine(options.Value.DataDirectory, FileName);
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<SecurityPostureDocument>(File.ReadAllText(path), s_json) ?? new SecurityPostureDocument()
                : new SecurityPostureDocument();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return new SecurityPostureDocument();
        }
    }
}
