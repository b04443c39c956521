namespace NorvaNo.Bootstrap.Core
{
    using global::System.Text.Json.Serialization;

    [JsonSerializable(typeof(global::NorvaNo.Bootstrap.Core.Models.SetupResult))]
    internal sealed partial class SetupResultJsonContext : JsonSerializerContext
    {
    }
}
