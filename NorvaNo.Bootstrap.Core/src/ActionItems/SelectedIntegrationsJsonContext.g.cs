#nullable enable

namespace NorvaNo.Bootstrap.Core.ActionItems
{
    using global::System.Text.Json.Serialization;

    /// <summary>
    /// Provides a <see cref="JsonSerializerContext"/> instance with context-level configuration
    /// for consumption by the <see cref="global::System.Text.Json.JsonSerializer"/>.
    /// </summary>
    [JsonSourceGenerationOptions(WriteIndented = true, PropertyNameCaseInsensitive = true)]
    [JsonSerializable(typeof(SelectedIntegrationsFile))]
    public sealed partial class SelectedIntegrationsJsonContext : JsonSerializerContext
    {
    }
}
