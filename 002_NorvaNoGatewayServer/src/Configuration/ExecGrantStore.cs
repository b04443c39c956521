using System.Text.Json;
using Microsoft.Extensions.Options;

namespace NorvaNo.GatewayServer.Configuration;

/// <summary>
/// Reads the registered exec grants from &lt;data&gt;/exec-grants.json (snake_case). A missing or
/// unreadable file reads as no grants.
/// </summary>
public sealed class ExecGrantStore(IOptions<GatewayOptions> options)
{
    public const string FileName = "exec-grants.json";

    private static readonly JsonSerializerOptions s_json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public ExecGrantDocument Read()
    {
        var path = Path.Combine(options.Value.DataDirectory, FileName);
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<ExecGrantDocument>(File.ReadAllText(path), s_json) ?? new ExecGrantDocument()
                : new ExecGrantDocument();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return new ExecGrantDocument();
        }
    }
}
