using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>Source-generated JSON context for the model catalog file (embedded and data-folder override).</summary>
[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, WriteIndented = true)]
[JsonSerializable(typeof(ModelCatalog.CatalogRoot))]
internal sealed partial class ModelCatalogJsonContext : JsonSerializerContext;
