using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorvaNo.Common.Serialization;

/// <summary>
/// JSON serializer with fixed options: no indentation, camelCase property names,
/// null values omitted.
/// </summary>
public static class CanonicalJson
{
    /// <summary>
    /// Changing any option changes the text produced for the same value, so earlier and later
    /// output stop matching.
    /// </summary>
    private static readonly JsonSerializerOptions CanonicalOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static string Serialize<T>(T value)
    {
        // A null value throws rather than serializing as the literal "null".
        ArgumentNullException.ThrowIfNull(value);
        return JsonSerializer.Serialize(value, CanonicalOptions);
    }
}
