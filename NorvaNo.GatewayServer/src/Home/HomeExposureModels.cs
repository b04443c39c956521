using System.Text.Json.Serialization;

namespace NorvaNo.GatewayServer.Home;

/// <summary>
/// Local-first exposure snapshot backing the Home page: workspaces linked, domains allowed, exec
/// grants, and gateway hardening. Read-only.
/// </summary>
/// <param name="Workspaces">Registered project folders.</param>
/// <param name="Domains">Allowed domains.</param>
/// <param name="ExecGrants">Registered exec grants.</param>
/// <param name="Hardening">Gateway hardening posture.</param>
public sealed record HomeExposureResponse(
    [property: JsonPropertyName("workspaces")] HomeExposureWorkspaces Workspaces,
    [property: JsonPropertyName("domains")] HomeExposureDomains Domains,
    [property: JsonPropertyName("execGrants")] HomeExposureExecGrants ExecGrants,
    [property: JsonPropertyName("hardening")] HomeExposureHardening Hardening);

/// <summary>Workspaces linked for governed agent work.</summary>
/// <param name="Count">Entry count.</param>
/// <param name="Entries">Workspace entries.</param>
public sealed record HomeExposureWorkspaces(
    [property: JsonPropertyName("count")] int Count,
    [property: JsonPropertyName("entries")] IReadOnlyList<HomeExposureWorkspaceEntry> Entries);

/// <summary>One workspace folder the agents may see and write under.</summary>
/// <param name="Path">Path of the linked folder.</param>
/// <param name="Label">Operator label, or null when unlabeled.</param>
/// <param name="AddedAt">UTC timestamp this entry was registered.</param>
/// <param name="WriteTrusted">Whether the folder is trusted for writes.</param>
/// <param name="Source">Provenance detail.</param>
public sealed record HomeExposureWorkspaceEntry(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("label")] string? Label,
    [property: JsonPropertyName("addedAt")] DateTimeOffset AddedAt,
    [property: JsonPropertyName("writeTrusted")] bool WriteTrusted,
    [property: JsonPropertyName("source")] string Source);

/// <summary>Domains the network firewall allows.</summary>
/// <param name="Count">Entry count.</param>
/// <param name="Entries">Allowed domains.</param>
public sealed record HomeExposureDomains(
    [property: JsonPropertyName("count")] int Count,
    [property: JsonPropertyName("entries")] IReadOnlyList<HomeExposureDomainEntry> Entries);
