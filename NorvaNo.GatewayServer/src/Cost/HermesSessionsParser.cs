using System.Text.Json;

namespace NorvaNo.GatewayServer.Cost;

/// <summary>Parses the Hermes dashboard `/api/analytics/sessions` response payload.</summary>
public static class HermesSessionsParser
{
    /// <summary>Maps the `/api/analytics/sessions` envelope into typed session usage records.</summary>
    public static IReadOnlyList<HermesSessionUsage> ParseSessions(JsonElement payload)
    {
        var items = new List<HermesSessionUsage>();
        // A payload that is not an object, or lacks a "data" array, yields an empty list instead
        // of throwing.
        if (payload.ValueKind != JsonValueKind.Object
            || !payload.TryGetProperty("data", out var data)
            || data.ValueKind != JsonValueKind.Array)
        {
            return items;
        }

        foreach (var item in data.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            string? sessionId = GetString(item, "id");
            string? model = GetString(item, "model");
            // Entries without a non-blank id and model are skipped, since both are required on the
            // record.
            if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(model))
            {
                continue;
            }

            // Provider is never set here, so QualifiedModel falls back to the bare model for
            // parsed sessions.
            items.Add(new HermesSessionUsage
            {
                SessionId = sessionId,
                Model = model,
                InputTokens = GetLong(item, "input_tokens"),
                OutputTokens = GetLong(item, "output_tokens"),
                CacheReadTokens = GetLong(item, "cache_read_tokens"),
                CacheWriteTokens = GetLong(item, "cache_write_tokens"),
                ReasoningTokens = GetLong(item, "reasoning_tokens"),
                EstimatedCostUsd = GetDecimal(item, "estimated_cost_usd"),
            });
        }

        return items;
    }

    /// <summary>Whether the response indicates more pages are available.</summary>
    public static bool HasMore(JsonElement payload)
    {
        // Only a literal JSON true counts; a missing flag, a string "true" or 1 all mean no
        // further pages.
        return payload.ValueKind == JsonValueKind.Object
            && payload.TryGetProperty("has_more", out var hasMore)
            && hasMore.ValueKind == JsonValueKind.True;
    }

    private static string? GetString(JsonElement obj, string name)
    {
        // A missing or wrongly typed property is treated as absent rather than failing the whole
        // item.
        if (!obj.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return value.GetString();
    }

    private static long GetLong(JsonElement obj, string name)
    {
        // Absent or non-numeric token counts read as zero.
        if (!obj.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number)
        {
            return 0L;
        }
        // Fractional or negative counts are clamped to zero and truncated toward zero, so -3
        // becomes 0 and 12.9 becomes 12; a count beyond the long range saturates instead of
        // throwing.
        return (long)Math.Max(0d, value.GetDouble());
    }

    private static decimal? GetDecimal(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number)
        {
            // Absent cost stays null so it can be told apart from a reported zero.
            return null;
        }
        // GetDecimal throws when the number cannot be represented as a decimal.
        return value.GetDecimal();
    }

    /// <summary>One session worth of Hermes usage.</summary>
    public sealed record HermesSessionUsage
    {
        /// <summary>Hermes-assigned session id.</summary>
        public required string SessionId { get; init; }

        /// <summary>Upstream provider for this session (may be empty).</summary>
        public string? Provider { get; init; }

        /// <summary>Bare model identifier as Hermes recorded it.</summary>
        public required string Model { get; init; }

        /// <summary>Input/prompt tokens consumed.</summary>
        public long InputTokens { get; init; }

        /// <summary>Output/completion tokens produced.</summary>
        public long OutputTokens { get; init; }

        /// <summary>Cached input tokens served from Hermes prompt cache.</summary>
        public long CacheReadTokens { get; init; }

        /// <summary>Input tokens written into the Hermes prompt cache.</summary>
        public long CacheWriteTokens { get; init; }

        /// <summary>Reasoning/thinking tokens counted separately.</summary>
        public long ReasoningTokens { get; init; }

        /// <summary>Hermes's own estimated cost for this session, when reported.</summary>
        public decimal? EstimatedCostUsd { get; init; }

        /// <summary>Qualified model id: `provider/model`, or the bare model when no provider is set.</summary>
        public string QualifiedModel
        {
            get
            {
                // An empty provider is treated like no provider, giving "model" rather than
                // "/model".
                if (string.IsNullOrEmpty(Provider))
                {
                    return Model!;
                }
                return $"{Provider}/{Model}";
            }
        }
    }
}
