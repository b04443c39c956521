using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.ActionItems
{
    [JsonSourceGenerationOptions(WriteIndented = true)]
    [JsonSerializable(typeof(ActionItem))]
    internal sealed partial class ActionItemJsonContext : JsonSerializerContext
    {
    }
}
