using System.Text.Json;
using System.Text.Json.Serialization;
using NorvaNo.Bootstrap.Core.Integrations.Manifests;

namespace NorvaNo.Bootstrap.Core.Integrations;

/// <summary>
/// <see cref="JsonSerializerContext"/> for the in-tree bundled integration catalog
/// (<c>Resources/integrations/catalog.json</c>), hanging off the same
/// <see cref="BundledIntegrationCatalog"/> AOT-clean load path the bundled roster uses (same
/// rationale). Source-generated: the catalog rows materialize into the nullable-aware
/// <see cref="ManifestPrerequisite"/>/<see cref="ManifestUpstream"/> types and read-only
/// collections with zero reflection. Missing JSON fields bind to the type defaults (empty
/// collections/string) nullable-aware; a wholly absent
/// <c>prerequisites</c> object materializes as an all-default <see cref="ManifestPrerequisite"/>.
/// Wiring-level vocabulary (catalog
/// schema) — no third-party service / catalog / connector / plugin names, per the
/// wiring-vs-content boundary.
/// </summary>
[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(CatalogRoot))]
[JsonSerializable(typeof(IntegrationManifest))]
internal sealed partial class IntegrationCatalogJsonContext : JsonSerializerContext
{
}
