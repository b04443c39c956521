using System.Linq;
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.GatewayServer.Cost.HermesFailover;

/// <summary>
/// One hop in the failover chain as carried over HTTP / MCP. Provider is plain
/// string (not <see cref="CostProvider"/>) so the wire format stays stable if
/// the enum grows — see <see cref="HermesFailoverSettingsDocument"/> for why
/// Hermes keeps the provider open-ended.
/// </summary>
public sealed record HermesFallbackEntryDto
{
    public string Provider { get; init; } = string.Empty;
    public string? Model { get; init; }
    public string? BaseUrl { get; init; }
    public string? KeyEnv { get; init; }

    /// <summary>
    /// Provider stays a non-null string even when blank or sent as null, unlike the optional
    /// fields, which become null when blank.
    /// </summary>
    public HermesFallbackEntry ToEntry() => new()
    {
        Provider = (Provider ?? string.Empty).Trim(),
        Model = Blank(Model),
        BaseUrl = Blank(BaseUrl),
        KeyEnv = Blank(KeyEnv)
    };

    public static HermesFallbackEntryDto From(HermesFallbackEntry entry) => new()
    {
        Provider = entry.Provider,
        Model = entry.Model,
        BaseUrl = entry.BaseUrl,
        KeyEnv = entry.KeyEnv
    };

    /// <summary>
    /// Whitespace-only values collapse to null and the rest are trimmed, so "  " and "" read as
    /// unset, never as an empty name or URL.
    /// </summary>
    private static string? Blank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

/// <summary>
/// HTTP wire shape for <see cref="HermesFailoverSettingsDocument"/>. Both the
/// HTTP routes and the MCP `manage_hermes_failover` tool read this; both write
/// it back through <c>ApplyHermesFailoverSettings</c>, so the schema has to
/// stay stable for the Workbench to bind defaults.
/// </summary>
public sealed record HermesFailoverSettingsDto
{
    public required bool EnableFailover { get; init; }
    /// <summary>
    /// Null carries "not set" and is kept distinct from zero retries.
    /// </summary>
    public int? ApiMaxRetries { get; init; }

    public required IReadOnlyList<HermesFallbackEntryDto> MainChain { get; init; }
    public required IReadOnlyDictionary<string, IReadOnlyList<HermesFallbackEntryDto>> AuxChains { get; init; }
    public required IReadOnlyDictionary<string, string> CredentialPoolStrategies { get; init; }
    /// <summary>
    /// Ordering goes out as the enum's name from ToString, so renaming a member changes the wire
    /// value.
    /// </summary>
    public required string Ordering { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }

    /// <summary>
    /// Each chain and the strategy map are copied into new collections, so later edits to the DTO
    /// do not touch the document's lists.
    /// </summary>
    public static HermesFailoverSettingsDto From(HermesFailoverSettingsDocument doc) => new()
    {
        EnableFailover = doc.EnableFailover,
        ApiMaxRetries = doc.ApiMaxRetries,
        MainChain = new List<HermesFallbackEntryDto>(doc.MainChain.Select(HermesFallbackEntryDto.From)),
        AuxChains = doc.AuxChains.ToDictionary(
            kv => kv.Key,
            kv => (IReadOnlyList<HermesFallbackEntryDto>)new List<HermesFallbackEntryDto>(kv.Value.Select(HermesFallbackEntryDto.From))),
        CredentialPoolStrategies = new Dictionary<string, string>(doc.CredentialPoolStrategies),
        Ordering = doc.Ordering.ToString(),
        UpdatedAt = doc.UpdatedAt
    };
}
