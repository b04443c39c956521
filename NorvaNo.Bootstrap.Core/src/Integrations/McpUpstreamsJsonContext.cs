using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.Integrations;

[JsonSerializable(typeof(McpUpstreamsFile))]
[JsonSourceGenerationOptions(WriteIndented = true, PropertyNameCaseInsensitive = true)]
internal sealed partial class McpUpstreamsJsonContext : JsonSerializerContext
{
}
