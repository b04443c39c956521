/*
 * Record that System.Text.Json maps to and from a snake_case JSON manifest for a managed Node
 * install, where C# initializers must set the required members but schema, OS/arch and install
 * time may be left null.
 */
using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.Prerequisites;

/// <summary>
/// The node-install/v1 JSON manifest describing a managed Node installation.
/// </summary>
public sealed record ManagedNodeManifest
{
    /// <summary>
    /// Expected value for the schema field; nothing in this record compares Schema against it.
    /// </summary>
    public const string SchemaUrl = "https://norvano.example/schemas/node-install/v1.json";
    /// <summary>
    /// Value for Method when the install came from a managed tarball.
    /// </summary>
    public const string MethodManagedTarball = "managed-tarball";

    [JsonPropertyName("schema")]
    public string? Schema { get; init; }

    /// <summary>
    /// Defaults to 1 when the JSON omits version.
    /// </summary>
    [JsonPropertyName("version")]
    public int Version { get; init; } = 1;

    [JsonPropertyName("method")]
    public required string Method { get; init; }

    [JsonPropertyName("node_version")]
    public required string NodeVersion { get; init; }

    [JsonPropertyName("bin_dir")]
    public required string BinDir { get; init; }

    [JsonPropertyName("node_path")]
    public required string NodePath { get; init; }

    [JsonPropertyName("os_arch")]
    public string? OsArch { get; init; }

    /// <summary>
    /// Kept as raw text, so no date format is parsed or enforced.
    /// </summary>
    [JsonPropertyName("installed_at")]
    public string? InstalledAt { get; init; }
}
