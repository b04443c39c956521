using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.Integrations;

[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(IntegrationManifest))]
[JsonSerializable(typeof(CatalogRoot))]
internal sealed partial class IntegrationCatalogJsonContext : JsonSerializerContext;
