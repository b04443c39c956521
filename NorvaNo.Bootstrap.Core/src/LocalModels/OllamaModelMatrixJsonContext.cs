using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.LocalModels;

/// <summary>
/// Source-generated serializer for the bundled model matrix (<see cref="OllamaModelMatrix.Load"/>).
/// </summary>
[JsonSerializable(typeof(OllamaModelMatrixFile))]
internal sealed partial class OllamaModelMatrixJsonContext : JsonSerializerContext
{
}
