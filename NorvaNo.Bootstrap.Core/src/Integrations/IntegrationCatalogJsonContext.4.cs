using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.Integrations;

[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(CatalogRoot))]
[JsonSerializable(typeof(IntegrationManifest))]
internal sealed partial class IntegrationCatalogJsonContext : JsonSerializerContext;
