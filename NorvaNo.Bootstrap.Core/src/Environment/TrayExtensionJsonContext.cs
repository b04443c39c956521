using System.Text.Json.Serialization;
using NorvaNo.Bootstrap.Core.State;

namespace NorvaNo.Bootstrap.Core.Environment
{
    [JsonSourceGenerationOptions(
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        , PropertyNameCaseInsensitive = true
        , WriteIndented = true
    )]
    [JsonSerializable(typeof(TrayExtensionStateFile))]
    public sealed partial class TrayExtensionJsonContext : JsonSerializerContext
    {
    }
}
