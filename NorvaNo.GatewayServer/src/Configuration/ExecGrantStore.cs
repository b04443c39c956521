using System.Text.Json;
using Microsoft.Extensions.Options;

namespace NorvaNo.GatewayServer.Configuration;

/// <summary>
/// Reads the registered exec grants from &lt;data&gt;/exec-grants.json (snake_case). A missing or
/// unreadable file reads as no grants; approvals with a persisted exec tier add to it.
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

    /// <summary>Keeps one more grant ("Always this argv" or "Always this binary").</summary>
    public void Add(ExecGrantEntry grant)
    {
        lock (s_lock)
        {
            var document = Read();
            var path = Path.Combine(options.Value.DataDirectory, FileName);
            File.WriteAllText(path, JsonSerializer.Serialize(document with { Grants = [.. document.Grants, grant] }, s_json));
        }
    }

    private static readonly object s_lock = new();
}
