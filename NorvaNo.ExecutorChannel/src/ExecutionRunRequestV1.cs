/*
 * Holds one execution request read from JSON: both properties are required, unknown JSON members
 * are refused, and each init accessor checks its value before storing it in a private field.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace NorvaNo.ExecutorChannel;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class ExecutionRunRequestV1
{
    private string? _capabilityEnvelope;
    private IReadOnlyDictionary<string, string>? _parameters;

    [JsonPropertyName("capabilityEnvelope")]
    [JsonRequired]
    public required string CapabilityEnvelope
    {
        get => _capabilityEnvelope!;
        init
        {
            // Null, empty, or longer than 87 382 UTF-16 chars is rejected.
            if (string.IsNullOrEmpty(value) || value.Length > 87_382)
            {
                throw new ArgumentException(
                    "A bounded capability envelope is required.",
                    nameof(value));
            }
            _capabilityEnvelope = value;
        }
    }

    [JsonPropertyName("parameters")]
    [JsonRequired]
    public required IReadOnlyDictionary<string, string> Parameters
    {
        get => _parameters!;
        init
        {
            ArgumentNullException.ThrowIfNull(value);
            // Copied into an ordinal dictionary so later changes to the caller's dictionary do not
            // reach this object. Null keys or values, and keys that collide under ordinal
            // comparison, throw.
            var copy = new Dictionary<string, string>(value.Count, StringComparer.Ordinal);
            foreach (var (key, item) in value)
            {
                if (key is null || item is null || !copy.TryAdd(key, item))
                {
                    throw new ArgumentException(
                        "Execution parameters must be unique non-null strings.",
                        nameof(value));
                }
            }
            _parameters = new ReadOnlyDictionary<string, string>(copy);
        }
    }
}
