using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.Prerequisites;

[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = false, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow)]
[JsonSerializable(typeof(ManagedGitCatalog.ManagedGitCatalogDocument))]
internal sealed partial class ManagedGitCatalogJsonContext : JsonSerializerContext
{
}
