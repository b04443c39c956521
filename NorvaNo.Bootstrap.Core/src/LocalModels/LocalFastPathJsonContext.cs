namespace NorvaNo.Bootstrap.Core.LocalModels
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNameCaseInsensitive = true, WriteIndented = true, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::NorvaNo.Bootstrap.Core.LocalModels.LocalFastPathStateFile))]
    public sealed partial class LocalFastPathJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
