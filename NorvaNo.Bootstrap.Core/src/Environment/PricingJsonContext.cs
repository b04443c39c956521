namespace NorvaNo.Bootstrap.Core.Environment
{
    using global::System.Text.Json.Serialization;

    [JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, WriteIndented = true)]
    [JsonSerializable(typeof(global::NorvaNo.Bootstrap.Core.Environment.PricingTable.PricingFileRoot))]
    internal sealed partial class PricingJsonContext : JsonSerializerContext
    {
    }
}
