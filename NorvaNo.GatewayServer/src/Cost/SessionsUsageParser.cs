/*
 * Turns one sessions.usage reply into a flat list of session snapshots, one per well-formed row,
 * with absent token counts read as zero and the provider qualifying the model name when present.
 */
using System.Text.Json;

namespace NorvaNo.GatewayServer.Cost;

/// <summary>
/// Parses OpenClaw's <c>sessions.usage</c> payload
/// <c>{sessions:[{key, modelProvider, model, inputTokens, outputTokens, cacheRead, cacheWrite, totalCost}]}</c>
/// into cumulative per-session snapshots. Rows without a key or model are skipped.
/// </summary>
public static class SessionsUsageParser
{
    public static IReadOnlyList<UsageSnapshot> Parse(JsonElement payload)
    {
        var items = new List<UsageSnapshot>();
        // A reply that is not an object with a sessions array yields an empty list, never null.
        if (payload.ValueKind != JsonValueKind.Object
            || !payload.TryGetProperty("sessions", out var sessions)
            || sessions.ValueKind != JsonValueKind.Array)
        {
            return items;
        }

        foreach (var item in sessions.EnumerateArray())
        {
            // A row needs a non-empty string key and model; a row missing either is skipped, not
            // treated as an error.
            if (item.ValueKind != JsonValueKind.Object
                || GetString(item, "key") is not { Length: > 0 } key
                || GetString(item, "model") is not { Length: > 0 } model)
            {
                continue;
            }

            // A missing provider becomes the empty string, and totalCost is kept only when it is a
            // JSON number, else null.
            items.Add(new UsageSnapshot
            {
                SessionId = key,
                Provider = GetString(item, "modelProvider") ?? string.Empty,
                Model = model,
                InputTokens = GetLong(item, "inputTokens"),
                OutputTokens = GetLong(item, "outputTokens"),
                CacheReadTokens = GetLong(item, "cacheRead"),
                CacheWriteTokens = GetLong(item, "cacheWrite"),
                ReportedCostUsd = item.TryGetProperty("totalCost", out var cost) && cost.ValueKind == JsonValueKind.Number ? cost.GetDecimal() : null,
            });
        }

        return items;
    }

    private static string? GetString(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Missing or non-numeric counts read as 0, negatives clamp to 0 and fractions truncate, so
    /// 12.7 becomes 12.
    /// </summary>
    private static long GetLong(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? (long)Math.Max(0d, value.GetDouble()) : 0L;

    public sealed record UsageSnapshot
    {
        public required string SessionId { get; init; }
        public required string Provider { get; init; }
        public required string Model { get; init; }
        public long InputTokens { get; init; }
        public long OutputTokens { get; init; }
        public long CacheReadTokens { get; init; }
        public long CacheWriteTokens { get; init; }
        public decimal? ReportedCostUsd { get; init; }

        /// <summary>
        /// Provider p and model m give p/m; an empty provider gives m alone.
        /// </summary>
        public string QualifiedModel => string.IsNullOrEmpty(Provider) ? Model : $"{Provider}/{Model}";
    }
}
