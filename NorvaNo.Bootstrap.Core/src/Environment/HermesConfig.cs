/*
 * Defines the immutable records exchanged when the Hermes JSON configuration is read, edited and
 * saved. A read returns the raw text alongside the parsed values and a count-based summary. A save
 * outcome can only be built through three factory methods, so each result is either saved,
 * unparseable or a write failure.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorvaNo.Bootstrap.Core.Environment;

public sealed record HermesConfigReadResult(
    string RawText,
    JsonObject ParsedValues,
    HermesManagedSummary Managed,
    string ConfigPath,
    DateTime? LastModified,
    bool ConfigExists);

public sealed record HermesManagedSummary(
    bool BridgeEntryPresent,
    bool LockdownApplied,
    int ManagedPathsCount,
    int SecretFieldCount);

public sealed record HermesConfigPatch(string Path, JsonNode Value);
public sealed record HermesStructuredEdit(string Path, HermesEditKind Kind, JsonNode? Value = null);
public sealed record HermesConfigValidationError(int? Line, string Message);

public sealed record HermesSaveResult
{
    /// <summary>
    /// The constructor is private, so callers outside the record can only get instances from the
    /// factories below, which keeps Saved, ParseFailed and Error consistent with each other.
    /// </summary>
    private HermesSaveResult()
    {
    }

    public bool Saved { get; private init; }
    public bool ParseFailed { get; private init; }
    /// <summary>
    /// Defaults to an empty array, so consumers can enumerate it without null checks; only
    /// Unparseable fills it.
    /// </summary>
    public IReadOnlyList<HermesConfigValidationError> Errors { get; private init; } =
        Array.Empty<HermesConfigValidationError>();
    public string? Error { get; private init; }
    public IReadOnlyList<string> Warnings { get; private init; } = Array.Empty<string>();
    public IReadOnlyList<string> IgnoredPaths { get; private init; } = Array.Empty<string>();
    public string? SnapshotId { get; private init; }
    public string RestartNote { get; private init; } =
        "Restart Hermes for the new configuration to take effect.";

    internal static HermesSaveResult Ok(IReadOnlyList<string> warnings, IReadOnlyList<string> ignoredPaths,
        string? snapshotId = null) =>
        new() { Saved = true, Warnings = warnings, IgnoredPaths = ignoredPaths, SnapshotId = snapshotId };
    internal static HermesSaveResult Unparseable(IReadOnlyList<HermesConfigValidationError> errors) =>
        new() { Saved = false, ParseFailed = true, Errors = errors };
    internal static HermesSaveResult WriteError(string message) =>
        new() { Saved = false, Error = message };
}
