using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.Policy
{
    /// <summary>
    /// Source-generated JSON metadata for the embedded exec-bins catalog.
    /// </summary>
    [JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
    [JsonSerializable(typeof(ExecBinsFile))]
    internal sealed partial class ExecBinsJsonContext : JsonSerializerContext
    {
    }
}
