using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.Walkthroughs;

/// <summary>
/// Source-generated JSON for the files the launcher and the walkthrough helper exchange.
/// </summary>
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    PropertyNameCaseInsensitive = true,
    WriteIndented = true)]
[JsonSerializable(typeof(WalkthroughDefinition))]
[JsonSerializable(typeof(WalkthroughResult))]
public sealed partial class WalkthroughJsonContext : JsonSerializerContext
{
}
