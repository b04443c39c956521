namespace NorvaNo.Bootstrap.Core.Prerequisites
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNameCaseInsensitive = false, UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow, WriteIndented = true)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::NorvaNo.Bootstrap.Core.Prerequisites.ManagedGitManifest))]
    internal sealed partial class ManagedGitManifestJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
