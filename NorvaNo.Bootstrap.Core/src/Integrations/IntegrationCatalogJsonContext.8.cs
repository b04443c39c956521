using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.Integrations
{
    /// <summary>
    /// Provides the default <see cref="global::System.Text.Json.Serialization.JsonSerializerContext" /> for serialized integration catalog JSON.
    /// </summary>
    [JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
    [JsonSerializable(typeof(global::NorvaNo.Bootstrap.Core.Integrations.CatalogRoot))]
    [JsonSerializable(typeof(global::NorvaNo.Bootstrap.Core.Integrations.IntegrationManifest))]
    internal sealed partial class IntegrationCatalogJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
