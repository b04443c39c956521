/*
 * Describes one inbox entry as JSON with fixed snake_case names, so files written by
 * ActionItemStore and by producers read back into the same record.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.ActionItems;

/// <summary>
/// An entry in the operator's inbox, written by a producer (e.g. install_integration) and
/// completed by it.
/// </summary>
public sealed record ActionItem
{
    /// <summary>
    /// ActionItemStore names the item's file after this id, so TryAdd rejects a blank one, and a
    /// second open item with the same id is not added.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("kind")]
    public string Kind { get; init; } = "";

    [JsonPropertyName("title")]
    public string Title { get; init; } = "";

    [JsonPropertyName("body_md")]
    public string BodyMd { get; init; } = "";

    [JsonPropertyName("priority")]
    public ActionItemPriority Priority { get; init; } = ActionItemPriority.Normal;

    [JsonPropertyName("created_at")]
    public string CreatedAt { get; init; } = "";

    [JsonPropertyName("producer")]
    public string Producer { get; init; } = "";

    [JsonPropertyName("producer_ref")]
    public JsonElement ProducerRef { get; init; }

    [JsonPropertyName("dismissible")]
    public bool Dismissible { get; init; }

    [JsonPropertyName("actions")]
    public IReadOnlyList<ActionItemAction> Actions { get; init; } = [];
}
