using System.Text.Json.Nodes;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// The openclaw.json schema in use: where it came from (<c>gateway</c> or <c>bundled</c>), the
/// OpenClaw version it belongs to, and whether a fresh copy should be fetched from the gateway.
/// </summary>
public sealed record OpenClawSchemaResult(JsonObject Schema, string Source, string? Version, bool RefreshSuggested);
