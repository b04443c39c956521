using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.Integrations;

[JsonSerializable(typeof(CatalogRoot))]
[JsonSerializable(typeof(IntegrationManifest))]
[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
internal sealed partial class IntegrationCatalogJsonContext : JsonSerializerContext;
