/*
 * Loads the cost collection settings from disk on every call, with no caching, so edits to the
 * file take effect on the next Read.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NorvaNo.GatewayServer.Configuration;

namespace NorvaNo.GatewayServer.Cost;

/// <summary>
/// Reads <c>cost-settings.json</c> in the gateway data directory (snake_case). A missing or
/// malformed file gives the defaults, so a hand edit can't stop the collectors.
/// </summary>
public sealed class CostSettingsStore
{
    public const string FileName = "cost-settings.json";

    private static readonly JsonSerializerOptions s_fileJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    private readonly IOptions<GatewayOptions> _options;
    private readonly ILogger<CostSettingsStore> _logger;

    public CostSettingsStore(IOptions<GatewayOptions> options, ILogger<CostSettingsStore> logger)
    {
        _options = options;
        _logger = logger;
    }

    public CostSettingsDocument Read()
    {
        var path = Path.Combine(_options.Value.DataDirectory, FileName);
        // A missing file is the normal first-run case and returns defaults without a warning.
        if (!File.Exists(path))
        {
            return new CostSettingsDocument();
        }

        try
        {
            // A file holding only JSON null deserializes to null and also falls back to defaults.
            // Keys absent from the file keep their initializer values: a file with only
            // polling_interval_seconds still has retention_days at 90.
            return JsonSerializer.Deserialize<CostSettingsDocument>(File.ReadAllText(path), s_fileJson) ?? new CostSettingsDocument();
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            _logger.LogWarning(ex, "Cost settings at {Path} are unreadable; using defaults.", path);
            return new CostSettingsDocument();
        }
    }
}
