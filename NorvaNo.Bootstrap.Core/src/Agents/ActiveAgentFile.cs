using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.Agents;

/// <summary>
/// On-disk shape of the agent-selection record.
/// Field order: schema, version, selected_at, agent, installed.
///
/// <para>Loaded via <see cref="ActiveAgentJsonContext"/> — installed[] order is
/// preserved.</para>
/// </summary>
public sealed record ActiveAgentFile
{
    /// <summary>
    /// The serializer writes properties in declaration order, so reordering these lines changes the
    /// on-disk field order.
    /// </summary>
    [JsonPropertyName("schema")]       public string?   Schema     { get; init; }
    /// <summary>
    /// Reads as 0 when "version" is missing.
    /// </summary>
    [JsonPropertyName("version")]      public int       Version    { get; init; }
    [JsonPropertyName("selected_at")]  public string?   SelectedAt { get; init; }
    /// <summary>
    /// Defaults to an empty string, so a record without "agent" still loads with a non-null Agent.
    /// </summary>
    [JsonPropertyName("agent")]        public string    Agent      { get; init; } = "";
    /// <summary>
    /// Stays null when "installed" is absent, which is different from an empty array.
    /// </summary>
    [JsonPropertyName("installed")]    public string[]? Installed  { get; init; }

    /// <summary>Canonical schema URL.</summary>
    public const string SchemaUrl = "https://schemas.example/schemas/active-agent/v1.json";
}

/// <summary>
/// Source-generated <see cref="JsonSerializerContext"/> for <see cref="ActiveAgentFile"/>.
/// Property names are matched case-insensitively; output is indented.
/// </summary>
[JsonSerializable(typeof(ActiveAgentFile))]
[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true, WriteIndented = true)]
public sealed partial class ActiveAgentJsonContext : JsonSerializerContext;
