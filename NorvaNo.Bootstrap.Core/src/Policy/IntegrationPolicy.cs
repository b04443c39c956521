/*
 * Describes one integration's tool policy: a version, an integration id, the mode applied to
 * unlisted tools, and explicit per-tool modes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace NorvaNo.Bootstrap.Core.Policy;

/// <summary>
/// Versioned per-integration tool policy.
/// </summary>
public sealed record IntegrationPolicy
{
    public required int Version { get; init; }
    public required string IntegrationId { get; init; }
    public required ToolPolicyMode Default { get; init; }
    /// <summary>
    /// By default this is an empty map with ordinal, case-sensitive keys.
    /// </summary>
    public IReadOnlyDictionary<string, ToolPolicyMode> Tools { get; init; } =
        new Dictionary<string, ToolPolicyMode>(StringComparer.Ordinal);
}
