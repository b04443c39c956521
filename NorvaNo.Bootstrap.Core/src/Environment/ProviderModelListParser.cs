/*
 * Turns a provider's model-list JSON into RawModel entries for chat models. Parse has LocateArray
 * pick the array by strategy: a fixed property for named providers, the root for "array", or a
 * layered search for "auto". Each element then goes through ExtractId, the non-chat filter, and
 * the display-name and creation-date readers. Elements with no usable id, or with an id the filter
 * matches, are dropped, and a thrown exception yields an empty list rather than an error.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NorvaNo.Bootstrap.Core.Environment;

public static class ProviderModelListParser
{
    /// <summary>
    /// Order matters: the first field holding a non-empty string wins, so an element with both "id"
    /// and "name" takes its id from "id".
    /// </summary>
    private static readonly string[] s_idFields = ["id", "model", "model_id", "name", "slug"];
    /// <summary>
    /// "name" is also an id field, so an element carrying only "name" gets the same text as both id
    /// and display name.
    /// </summary>
    private static readonly string[] s_displayFields = ["display_name", "displayName", "name", "label"];

    /// <summary>
    /// Matched anywhere in the id, case-insensitively and without word boundaries, so
    /// "text-embedding-3-small" and any id merely containing "image" or "guard" are excluded.
    /// </summary>
    private static readonly Regex s_nonChat = new(
        @"embedding|embed|tts|whisper|audio|speech|transcribe|moderation|rerank|image|dall-e|sora|vision-only|guard",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static IReadOnlyList<RawModel> Parse(string json, string strategy, string providerId)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            JsonElement arr;
            if (LocateArray(doc.RootElement, strategy) is { } loc)
            {
                arr = loc;
            }
            else
            {
                return [];
            }

            // Only the "auto" strategy strips a leading "providerId/" in ExtractId; named
            // strategies keep such ids whole.
            bool isAuto = string.Equals(strategy, "auto", StringComparison.OrdinalIgnoreCase);
            List<RawModel> result = [];

            foreach (JsonElement elem in arr.EnumerateArray())
            {
                string? id = ExtractId(elem, isAuto, providerId);
                if (id is null)
                {
                    continue;
                }

                // The filter runs on the id after any "models/" or provider prefix has been
                // removed.
                if (s_nonChat.IsMatch(id))
                {
                    continue;
                }

                string? display = ExtractDisplayName(elem);
                DateTimeOffset? created = ExtractCreated(elem);
                result.Add(new RawModel
                {
                    Id = id,
                    DisplayName = display ?? id,
                    Created = created,
                });
            }

            return result;
        }
        catch
        {
            // Any failure, including malformed JSON, gives an empty list, so callers cannot tell
            // it apart from a response listing no chat models.
            return [];
        }
    }

    /// <summary>
    /// Strategy is compared case-insensitively, and a null or unrecognized strategy yields null, so
    /// Parse returns an empty list. Named strategies do not fall back to the auto search when their
    /// property is missing or is not an array.
    /// </summary>
    private static JsonElement? LocateArray(JsonElement root, string strategy) => strategy?.ToLowerInvariant() switch
    {
        "openai" or "anthropic" => ArrayProperty(root, "data"),
        "google" or "cohere" => ArrayProperty(root, "models"),
        "array" => root.ValueKind == JsonValueKind.Array ? root : null,
        "auto" => AutoLocate(root),
        _ => null,
    };

    private static JsonElement? ArrayProperty(JsonElement root, string name)
    {
        return root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty(name, out var prop) &&
            prop.ValueKind == JsonValueKind.Array
            ? prop
            : null;
    }

    /// <summary>
    /// Search order is the root array, then top-level "data", "models" and "result" arrays, then
    /// "data" or "models" inside an object "result", then the best array anywhere. For example,
    /// {"result":{"models":[...]}} is found at the fourth step.
    /// </summary>
    private static JsonElement? AutoLocate(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Array)
        {
            return root;
        }

        foreach (string name in new[] { "data", "models", "result" })
        {
            if (ArrayProperty(root, name) is { } arr)
            {
                return arr;
            }
        }

        if (root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty("result", out JsonElement inner) &&
            inner.ValueKind == JsonValueKind.Object)
        {
            foreach (string name in new[] { "data", "models" })
            {
                if (ArrayProperty(inner, name) is { } arr)
                {
                    return arr;
                }
            }
        }

        // bestScore starts at 0, so the walk's pick is used only if some array held at least one
        // object with an id field.
        JsonElement? best = null;
        int bestScore = 0;
        WalkForLargestIdArray(root, ref best, ref bestScore);
        return bestScore > 0 ? best : null;
    }

    /// <summary>
    /// Depth-first over objects and arrays, including arrays nested inside array items, so every
    /// array in the tree competes.
    /// </summary>
    private static void WalkForLargestIdArray(JsonElement element, ref JsonElement? best, ref int bestScore)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (JsonProperty prop in element.EnumerateObject())
                {
                    WalkForLargestIdArray(prop.Value, ref best, ref bestScore);
                }
                break;
            case JsonValueKind.Array:
                int total = 0;
                int withId = 0;
                foreach (JsonElement item in element.EnumerateArray())
                {
                    total++;
                    if (item.ValueKind == JsonValueKind.Object && HasIdField(item))
                    {
                        withId++;
                    }
                }

                // At least half the items must be id-bearing objects, and the strict > keeps the
                // earlier array on a tie. An array of 10 with 5 ids scores 5; a later array of 3,
                // all with ids, scores 3 and does not replace it.
                if (total > 0 && withId * 2 >= total && withId > bestScore)
                {
                    bestScore = withId;
                    best = element;
                }

                foreach (JsonElement item in element.EnumerateArray())
                {
                    WalkForLargestIdArray(item, ref best, ref bestScore);
                }
                break;
        }
    }

    /// <summary>
    /// Applies the same test as ExtractId's object branch but does not check the element's kind;
    /// the caller checks for Object first.
    /// </summary>
    private static bool HasIdField(JsonElement element)
    {
        foreach (string field in s_idFields)
        {
            if (element.TryGetProperty(field, out JsonElement value) &&
                value.ValueKind == JsonValueKind.String &&
                value.GetString() is { Length: > 0 })
            {
                return true;
            }
        }

        return false;
    }

    private static string? ExtractId(JsonElement element, bool isAuto, string providerId)
    {
        string? id = null;
        // Plain string elements count as ids, so ["model-a","model-b"] yields two models.
        if (element.ValueKind == JsonValueKind.String)
        {
            id = element.GetString();
        }
        else if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (string field in s_idFields)
            {
                if (element.TryGetProperty(field, out JsonElement value) &&
                    value.ValueKind == JsonValueKind.String &&
                    value.GetString() is { Length: > 0 } s)
                {
                    id = s;
                    break;
                }
            }
        }

        if (string.IsNullOrEmpty(id))
        {
            return null;
        }

        // For example, "models/foo-pro" becomes "foo-pro".
        if (id.StartsWith("models/", StringComparison.OrdinalIgnoreCase))
        {
            id = id["models/".Length..];
        }

        // With providerId "acme", the id "acme/chat-1" becomes "chat-1"; other prefixes are left
        // as they are.
        if (isAuto && !string.IsNullOrEmpty(providerId))
        {
            string prefix = providerId + "/";
            if (id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                id = id[prefix.Length..];
            }
        }

        // Stripping can leave nothing, as with an id of exactly "models/", and that element is
        // then dropped.
        return string.IsNullOrEmpty(id) ? null : id;
    }

    private static string? ExtractDisplayName(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        foreach (string field in s_displayFields)
        {
            if (element.TryGetProperty(field, out JsonElement value) &&
                value.ValueKind == JsonValueKind.String &&
                value.GetString() is { Length: > 0 } s)
            {
                return s;
            }
        }

        return null;
    }

    private static DateTimeOffset? ExtractCreated(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // A numeric "created" is read as Unix seconds and takes precedence over "created_at". A
        // fractional number fails TryGetInt64 and falls through to the string field.
        if (element.TryGetProperty("created", out JsonElement createdInt) &&
            createdInt.ValueKind == JsonValueKind.Number &&
            createdInt.TryGetInt64(out long unixSeconds) &&
            unixSeconds >= DateTimeOffset.MinValue.ToUnixTimeSeconds() &&
            unixSeconds <= DateTimeOffset.MaxValue.ToUnixTimeSeconds())
        {
            // Values outside the range DateTimeOffset supports are not read as a date here.
            return DateTimeOffset.FromUnixTimeSeconds(unixSeconds);
        }

        // Parsed with the invariant culture; RoundtripKind keeps the offset written in an ISO 8601
        // string.
        if (element.TryGetProperty("created_at", out JsonElement createdStr) &&
            createdStr.ValueKind == JsonValueKind.String &&
            DateTimeOffset.TryParse(createdStr.GetString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out DateTimeOffset parsed))
        {
            return parsed;
        }

        return null;
    }
}
