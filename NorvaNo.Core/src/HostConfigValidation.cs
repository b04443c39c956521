/*
 * Holds one validation outcome as an immutable record. Found is required, the list properties
 * default to empty arrays instead of null, and the other optional fields stay null unless set.
 */
namespace NorvaNo.Core;

/// <summary>
/// Result of validating an agent host's configuration.
/// </summary>
public sealed record HostConfigValidation
{
    public required bool Found { get; init; }
    public string? ConfigPath { get; init; }
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    public string? DefaultModel { get; init; }
    public bool? IsFullyConfigured { get; init; }
    public IReadOnlyList<string> MissingProviders { get; init; } = Array.Empty<string>();
}
