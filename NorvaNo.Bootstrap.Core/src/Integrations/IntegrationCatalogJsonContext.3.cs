using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.Integrations;

/// <summary>
/// Source-generated JSON context for integration catalog/manifest schemas.
/// </summary>
[JsonSerializable(typeof(CatalogRoot))]
[JsonSerializable(typeof(IntegrationManifest))]
[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
internal sealed partial class IntegrationCatalogJsonContext : JsonSerializerContext;
