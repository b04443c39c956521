namespace NorvaNo.Bootstrap.Core.Prerequisites;

using System.Text.Json.Serialization;

/// <summary>
/// Source-generated JSON context for the managed Node.js install manifest.
/// Eliminates AOT-incompatible reflection-based serialization.
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = true, PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(ManagedNodeManifest))]
public sealed partial class ManagedNodeManifestJsonContext : JsonSerializerContext;
