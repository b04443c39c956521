/*
 * Declares immutable records for fallback chains: a plan of settings to install, a state snapshot
 * with provider details and a legacy entry, and an owned key pairing a path and edit kind with a
 * prior JSON value. The types only carry data; no logic lives here.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>A single fallback-chain entry (primary or per-aux).</summary>
public sealed record HermesFallbackEntry
{
    /// <summary>
    /// Only Provider is required; the other fields may be null when unset.
    /// </summary>
    public required string Provider { get; init; }
    public string? Model { get; init; }
    public string? BaseUrl { get; init; }
    public string? KeyEnv { get; init; }
}

/// <summary>Failover settings to install.</summary>
public sealed record HermesFailoverPlan
{
    public bool Enabled { get; init; }
    public int? ApiMaxRetries { get; init; }
    /// <summary>
    /// Defaults to an empty array, so an unset chain reads as empty rather than null.
    /// </summary>
    public IReadOnlyList<HermesFallbackEntry> MainChain { get; init; } = Array.Empty<HermesFallbackEntry>();

    /// <summary>Per-task auxiliary fallback chains.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<HermesFallbackEntry>> AuxChains { get; init; } =
        new Dictionary<string, IReadOnlyList<HermesFallbackEntry>>(StringComparer.Ordinal);

    /// <summary>
    /// Keys compare ordinally, so lookups are case-sensitive.
    /// </summary>
    public IReadOnlyDictionary<string, string> CredentialPoolStrategies { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    public ChainOrderingMode Ordering { get; init; }
}

public sealed record HermesProviderInfo(string Id, bool IsCustom, string? BaseUrl, string? KeyEnv);

public sealed record HermesFailoverState
{
    public required IReadOnlyList<HermesProviderInfo> Providers { get; init; }
    public required IReadOnlyList<string> AuxiliaryTasksWithModel { get; init; }
    public int? ApiMaxRetries { get; init; }
    public IReadOnlyList<HermesFallbackEntry> MainChain { get; init; } = Array.Empty<HermesFallbackEntry>();

    /// <summary>The legacy single <c>fallback_model:</c> entry, when present.</summary>
    public HermesFallbackEntry? LegacyFallbackModel { get; init; }
    /// <summary>
    /// Unlike the plan's dictionaries, these are required and have no default.
    /// </summary>
    public required IReadOnlyDictionary<string, IReadOnlyList<HermesFallbackEntry>> AuxChains { get; init; }
    public required IReadOnlyDictionary<string, string> CredentialPoolStrategies { get; init; }
    public bool ConfigExists { get; init; }
}

public sealed record HermesFailoverOwnedKey
{
    public required string Path { get; init; }
    public required HermesEditKind Kind { get; init; }
    /// <summary>
    /// Nullable, so an owned key can carry no prior value.
    /// </summary>
    public JsonNode? PriorValue { get; init; }
}
