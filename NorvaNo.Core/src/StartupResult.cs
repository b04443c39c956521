/*
 * Immutable result of a startup run: a required success flag, an optional error and hint, and
 * per-agent boot health that defaults to an empty array.
 */
using System.Collections.Generic;

namespace NorvaNo.Core;

public sealed record StartupResult
{
    public required bool Success { get; init; }
    public string? Error { get; init; }
    public string? DiagnosticHint { get; init; }
    public bool ModelConfigurationNeeded { get; init; }
    public IReadOnlyList<AgentBootHealth> AgentHealth { get; init; } = System.Array.Empty<AgentBootHealth>();
}
