using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.Catalog
{
    [JsonSerializable(typeof(LatestManifest))]
    internal partial class LatestManifestJsonContext : JsonSerializerContext
    {
    }
}
