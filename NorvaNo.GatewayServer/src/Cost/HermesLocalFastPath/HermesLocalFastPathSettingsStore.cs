using System.Text.Json;
using System.Text.Json.Serialization;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.GatewayServer.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace NorvaNo.GatewayServer.Cost.HermesLocalFastPath;

/// <summary>
/// Validated <c>snake_case</c> JSON document mapping
/// <c>{DataDirectory}/hermes-local-fast-path.json</c> to
/// <see cref="HermesLocalFastPathSettingsDocument"/>.
/// </summary>
/// <remarks>
/// <para>
/// <b>Lifecycle.</b> <see cref="Read"/> returns an in-memory
/// <see cref="HermesLocalFastPathSettingsDocument"/> typed instance.
/// Missing files / malformed JSON are tolerated: the result falls back
/// to the disabled-default document (no provider registered, no
/// delegation flipped). The disabled default is the
/// **safe-by-default state**.
/// </para>
/// <para>
/// <b>Atomic write.</b> <see cref="Write"/>
/// serialises to a sibling <c>.tmp</c> file then atomically replaces
/// the canonical document.
/// </para>
/// <para>
/// <b>No secrets in the document.</b> The typed document carries no
/// API keys, tokens, or session material. Hand-edits of arbitrary
/// top-level keys are tolerated by dropping them on write.
/// </para>
/// </remarks>
public sealed class HermesLocalFastPathSettingsStore
{
    /// <summary>
    /// Canonical filename under <c>DataDirectory</c>.
    /// </summary>
    public const string FileName = "hermes-local-fast-path.json";

    /// <summary>
    /// Static rather than per-instance, so every store instance in the process serialises reads and
    /// writes of the same file; a second process is not covered by this lock.
    /// </summary>
    private static readonly object s_lock = new();

    /// <summary>
    /// Internal serialiser config — <c>snake_case</c> naming policy on
    /// every root property, string-based enum converters with
    /// camelCase names, indented output for hand-edit convenience.
    /// </summary>
    private static readonly JsonSerializerOptions s_fileJson = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters =
        {
            new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true),
        },
    };

    private readonly IOptions<GatewayOptions> _options;
    private readonly ILogger<HermesLocalFastPathSettingsStore> _logger;

    public HermesLocalFastPathSettingsStore(
        IOptions<GatewayOptions> options,
        ILogger<HermesLocalFastPathSettingsStore> logger)
    {
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Resolved on every call, so a changed DataDirectory in the options takes effect on the next
    /// read or write.
    /// </summary>
    private string FilePath => Path.Combine(_options.Value.DataDirectory, FileName);

    /// <summary>
    /// Read the document from disk. Missing files / malformed JSON
    /// degrade to the disabled-default document.
    /// </summary>
    public HermesLocalFastPathSettingsDocument Read()
    {
        lock (s_lock)
        {
            return ReadUnlocked();
        }
    }

    private HermesLocalFastPathSettingsDocument ReadUnlocked()
    {
        var path = FilePath;
        if (!File.Exists(path))
        {
            // A missing file is the normal first-run state, so it returns defaults without logging
            // a warning.
            return new HermesLocalFastPathSettingsDocument();
        }
        try
        {
            var json = File.ReadAllText(path);
            var parsed = JsonSerializer.Deserialize<HermesLocalFastPathSettingsDocument>(
                json,
                s_fileJson);
            // The JSON literal null deserialises to null without throwing, so it needs its own
            // fallback alongside the catch below.
            if (parsed is null)
            {
                _logger.LogWarning(
                    "Hermes local-fast-path settings at {Path} deserialized to null; using defaults.",
                    path);
                return new HermesLocalFastPathSettingsDocument();
            }
            return parsed;
        }
        catch (Exception ex) when (
            ex is JsonException or IOException or NotSupportedException)
        {
            _logger.LogWarning(
                ex,
                "Hermes local-fast-path settings at {Path} are malformed; using defaults.",
                path);
            return new HermesLocalFastPathSettingsDocument();
        }
    }

    /// <summary>
    /// Serialise the typed document to disk. Atomic replace via
    /// <c>.tmp</c>+<see cref="File.Move(string,string,bool)"/>.
    /// </summary>
    public void Write(HermesLocalFastPathSettingsDocument doc)
    {
        // Rejected before taking the lock so a null never reaches the serialiser or produces a
        // file containing null.
        ArgumentNullException.ThrowIfNull(doc);
        lock (s_lock)
        {
            WriteUnlocked(doc);
        }
    }

    private void WriteUnlocked(HermesLocalFastPathSettingsDocument doc)
    {
        var path = FilePath;
        var dir = Path.GetDirectoryName(path);
        // GetDirectoryName can return null or empty for a root or bare path; CreateDirectory would
        // throw on that, and it is a no-op when the folder already exists.
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
        // The temp file sits beside the target so the move stays within one directory and volume;
        // a leftover .tmp from an interrupted write is simply overwritten on the next save.
        var tmp = path + ".tmp";
        // Nulls are omitted and enums are written as camelCase strings; the options also accept
        // integer enum values, so older or hand-edited numeric values still read back.
        var json = JsonSerializer.Serialize(doc, s_fileJson);
        File.WriteAllText(tmp, json);
        // Move with overwrite swaps the finished temp file over the live one, so a concurrent
        // reader or a crash mid-write never sees a half-written document; writing straight to the
        // canonical path would risk truncated JSON that Read then treats as malformed and replaces
        // with disabled defaults.
        File.Move(tmp, path, overwrite: true);
        _logger.LogInformation(
            "Hermes local-fast-path settings saved: register={Register} delegate={Delegate} ownedKeys={Owned}.",
            doc.RegisterLocalProvider,
            doc.DelegateToLocal,
            doc.OwnedKeys.Count);
    }
}

/// <summary>
/// Typed shape of
/// <c>{DataDirectory}/hermes-local-fast-path.json</c>. The shape is a
/// string-flavoured projection of <see cref="HermesLocalFastPathPlan"/>
/// plus the keys the Gateway has recorded ownership of.
/// </summary>
/// <remarks>
/// <para>
/// <b>Defaults.</b> A document that omits a key is read with the
/// default value for that key.
/// </para>
/// <para>
/// <b>No secrets.</b> The document carries no API keys, tokens,
/// session material, or arbitrary blobs.
/// </para>
/// </remarks>
public sealed record HermesLocalFastPathSettingsDocument
{
    /// <summary>Schema marker.</summary>
    public string Schema { get; init; } = "hermes-local-fast-path/v1";

    /// <summary>Operator intent: register the local provider profile.</summary>
    public bool RegisterLocalProvider { get; init; }

    /// <summary>Provider profile name (default <c>norvano-local</c>).</summary>
    public string ProviderName { get; init; } = "norvano-local";

    /// <summary>Operator intent: flip key-bearing keys onto the local provider.</summary>
    public bool DelegateToLocal { get; init; }

    /// <summary>
    /// Delegation model: <c>oauth_primary_with_local_fallback</c>
    /// or <c>local_primary_with_oauth_fallback</c>.
    /// </summary>
    public string DelegationModel { get; init; }
        = HermesLocalFastPathPlan.DelegationModel_OAuthPrimaryWithLocalFallback;

    /// <summary>Keys the Gateway has recorded ownership of. Defaults to empty.</summary>
    public IReadOnlyList<HermesFailoverOwnedKey> OwnedKeys { get; init; }
        = Array.Empty<HermesFailoverOwnedKey>();

    /// <summary>UTC instant of the last successful write.</summary>
    public DateTimeOffset UpdatedAt { get; init; }

    /// <summary>
    /// Build a runtime <see cref="HermesLocalFastPathPlan"/> projection
    /// of this document. A blank provider name falls back to the default.
    /// </summary>
    public HermesLocalFastPathPlan ToPlan()
    {
        // The plan copies only the intent flags, name and model; OwnedKeys, UpdatedAt and Schema
        // stay in the document.
        return new HermesLocalFastPathPlan
        {
            RegisterLocalProvider = RegisterLocalProvider,
            ProviderName = string.IsNullOrWhiteSpace(ProviderName)
                ? "norvano-local"
                : ProviderName,
            DelegateToLocal = DelegateToLocal,
            DelegationModel = DelegationModel,
        };
    }
}
