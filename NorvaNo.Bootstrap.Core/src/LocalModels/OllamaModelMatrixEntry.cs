/*
 * Defines immutable records that System.Text.Json maps to a model matrix document: a top-level
 * object holding schema, version and a models array, each element one entry. JsonPropertyName
 * attributes bind the snake_case JSON keys to these properties.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.LocalModels;

public sealed record OllamaModelMatrixEntry
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";
    [JsonPropertyName("display_name")]
    public string DisplayName { get; init; } = "";
    [JsonPropertyName("tier")]
    public int Tier { get; init; }
    [JsonPropertyName("min_ram_bytes")]
    public long MinRamBytes { get; init; }
    [JsonPropertyName("min_vram_bytes")]
    public long MinVramBytes { get; init; }
    [JsonPropertyName("cpu_capable")]
    public bool CpuCapable { get; init; }
    [JsonPropertyName("cpu_min_ram_bytes")]
    public long CpuMinRamBytes { get; init; }
    [JsonPropertyName("recommended_num_ctx")]
    public int RecommendedNumCtx { get; init; }
    [JsonPropertyName("tools")]
    public bool Tools { get; init; }
    [JsonPropertyName("vision_capable")]
    public bool VisionCapable { get; init; }
    [JsonPropertyName("approx_download_bytes")]
    public long ApproxDownloadBytes { get; init; }
}

internal sealed record OllamaModelMatrixFile
{
    /// <summary>
    /// Unlike the entry strings, this has no initializer, so a document without "schema" leaves it
    /// null.
    /// </summary>
    [JsonPropertyName("schema")]
    public string Schema { get; init; }
    [JsonPropertyName("version")]
    public int Version { get; init; }
    /// <summary>
    /// A missing "models" key keeps this empty array, so the list can be enumerated without a null
    /// check.
    /// </summary>
    [JsonPropertyName("models")]
    public IReadOnlyList<OllamaModelMatrixEntry> Models { get; init; } = Array.Empty<OllamaModelMatrixEntry>();
}
