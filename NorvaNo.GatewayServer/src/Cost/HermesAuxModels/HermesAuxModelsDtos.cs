/*
 * Converts auxiliary-model routing settings, plans, task status and local-model options between
 * gateway types and the string-keyed records exchanged with clients. Route kinds travel as the
 * strings "cheapCloud", "local" and "off", and anything unrecognised in either direction collapses
 * to off. Reads go through the From factories, writes go from an update request through ToRoutes
 * or ToPlan, and every task dictionary built here compares keys ordinally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.GatewayServer.Cost.HermesAuxModels;

public sealed record HermesAuxRouteDto
{
    public required string Kind { get; init; }
    public string Provider { get; init; }
    public string Model { get; init; }

    /// <summary>
    /// Kind is turned into its string form here, while Provider and Model are copied as they are.
    /// </summary>
    public static HermesAuxRouteDto From(AuxTaskRoute route) => new()
    {
        Kind = FormatKind(route.Kind),
        Provider = route.Provider,
        Model = route.Model,
    };

    public AuxTaskRoute ToRoute() => new()
    {
        Kind = ParseKind(Kind),
        Provider = Provider,
        Model = Model,
    };

    /// <summary>
    /// Every enum value other than CheapCloud and Local, including values outside the declared set,
    /// formats as "off".
    /// </summary>
    public static string FormatKind(AuxRouteKind kind) => kind switch
    {
        AuxRouteKind.CheapCloud => "cheapCloud",
        AuxRouteKind.Local => "local",
        _ => "off",
    };

    /// <summary>
    /// Matching is exact and case-sensitive, so "Local", "cheapcloud" or null all parse to Off
    /// rather than failing.
    /// </summary>
    public static AuxRouteKind ParseKind(string kind) => kind switch
    {
        "cheapCloud" => AuxRouteKind.CheapCloud,
        "local" => AuxRouteKind.Local,
        _ => AuxRouteKind.Off,
    };
}

public sealed record HermesAuxModelsSettingsDto
{
    public required bool EnableAuxRouting { get; init; }
    public required bool IncludeAdvanced { get; init; }
    public required IReadOnlyDictionary<string, HermesAuxRouteDto> Tasks { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }

    /// <summary>
    /// Task keys are rebuilt with ordinal comparison, so "Vision" and "vision" stay distinct
    /// entries.
    /// </summary>
    public static HermesAuxModelsSettingsDto From(HermesAuxModelsSettingsDocument doc) => new()
    {
        EnableAuxRouting = doc.EnableAuxRouting,
        IncludeAdvanced = doc.IncludeAdvanced,
        Tasks = doc.Tasks.ToDictionary(t => t.Key, t => HermesAuxRouteDto.From(t.Value), StringComparer.Ordinal),
        UpdatedAt = doc.UpdatedAt,
    };
}

public sealed record HermesAuxModelsSettingsUpdateRequest
{
    public bool EnableAuxRouting { get; init; }
    public bool IncludeAdvanced { get; init; }
    /// <summary>
    /// An update that never sets Tasks starts with an empty ordinal dictionary and so produces a
    /// plan with no task routes.
    /// </summary>
    public IReadOnlyDictionary<string, HermesAuxRouteDto> Tasks { get; init; }
        = new Dictionary<string, HermesAuxRouteDto>(StringComparer.Ordinal);

    /// <summary>
    /// Each value is converted with ToRoute, so a null entry value would throw here.
    /// </summary>
    public IReadOnlyDictionary<string, AuxTaskRoute> ToRoutes()
        => Tasks.ToDictionary(t => t.Key, t => t.Value.ToRoute(), StringComparer.Ordinal);

    /// <summary>
    /// Tasks is rebuilt through ToRoutes on every call.
    /// </summary>
    public HermesAuxModelPlan ToPlan() => new()
    {
        Enabled = EnableAuxRouting,
        IncludeAdvanced = IncludeAdvanced,
        Tasks = ToRoutes(),
    };
}

public sealed record HermesAuxTaskStatusDto
{
    public required string Key { get; init; }
    public required string DisplayName { get; init; }
    public required bool IsAdvanced { get; init; }
    public required bool RequiresVision { get; init; }
    public required string ProvenanceNote { get; init; }
    public required string CurrentProvider { get; init; }
    public required string CurrentModel { get; init; }
    public required string CurrentBaseUrl { get; init; }
    public required string EffectiveKind { get; init; }

    /// <summary>
    /// With no current state, for example a task never routed, the provider, model and base URL
    /// come out as empty strings and the effective kind as "off".
    /// </summary>
    public static HermesAuxTaskStatusDto From(HermesAuxTaskDescriptor descriptor, HermesAuxTaskCurrent? current) => new()
    {
        Key = descriptor.Key,
        DisplayName = descriptor.DisplayName,
        IsAdvanced = descriptor.IsAdvanced,
        RequiresVision = descriptor.RequiresVision,
        ProvenanceNote = descriptor.ProvenanceNote,
        CurrentProvider = current?.Provider ?? string.Empty,
        CurrentModel = current?.Model ?? string.Empty,
        CurrentBaseUrl = current?.BaseUrl ?? string.Empty,
        EffectiveKind = HermesAuxRouteDto.FormatKind(current?.EffectiveKind ?? AuxRouteKind.Off),
    };
}

public sealed record HermesAuxLocalDto
{
    public required bool Available { get; init; }
    public required string Endpoint { get; init; }
    public required IReadOnlyList<string> PulledModels { get; init; }
    public required IReadOnlyList<string> VisionCapableModels { get; init; }
    public string? RecommendedModel { get; init; }
    public string? RecommendedVisionModel { get; init; }

    public static HermesAuxLocalDto From(HermesAuxLocalOptions options) => new()
    {
        Available = options.Available,
        Endpoint = options.Endpoint,
        PulledModels = options.PulledModels,
        VisionCapableModels = options.VisionCapableModels,
        RecommendedModel = options.RecommendedModel,
        RecommendedVisionModel = options.RecommendedVisionModel,
    };
}
