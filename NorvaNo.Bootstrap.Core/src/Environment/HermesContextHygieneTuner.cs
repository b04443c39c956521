/*
 * Reads Hermes's config.yaml to report the compressor and context-length settings, checks a
 * requested plan against range rules, and writes or undoes those settings as one batch of
 * structured edits. ApplyAsync validates the plan and builds the desired dotted-key values. Only
 * when something is to be written does it require a compressor engine and a running version whose
 * major.minor matches the audited one. Each written key goes into a ledger with the value it
 * replaced, and the caller must pass the returned ledger back on the next ApplyAsync or Revert
 * call so original values survive repeated applies. On any early exit or failed write, the
 * incoming ledger is returned unchanged. YAML is parsed here only to read values; all writes go
 * through HermesConfigManager.ApplyStructuredEdits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using NorvaNo.Bootstrap.Core.Tuning;
using YamlDotNet.RepresentationModel;

namespace NorvaNo.Bootstrap.Core.Environment;

// Hermes context-engine hygiene: tunes the built-in compressor's settings in config.yaml.
//
// Settings are written only while the active context engine (context.engine) is the built-in "compressor";
// under any other engine nothing is written.
//
// Settings follow:
//   compression.enabled                    — default true
//   compression.threshold                  — fraction at which compression starts (0 < value < 1)
//   compression.target_ratio               — fraction kept as the recent-tail budget (0.10–0.80)
//   compression.protect_first_n            — head messages never compressed (≥ 0)
//   compression.protect_last_n             — tail messages protected by message count (≥ 0)
//   compression.hygiene_hard_message_limit — hard message-count ceiling (positive integer)
//
// This tuner reconciles a whole set of related ledger keys against the live config: it writes the desired values,
// reverts any key it owns that the plan no longer asks for (restoring its prior value, or removing it when it was
// absent), and reports NoChange when nothing needed writing.
public sealed class HermesContextHygieneTuner
{
    /// <summary>
    /// Each key is a dotted path. It is split on '.' and walked level by level through nested YAML
    /// mappings by Resolve. It is also used as a ledger Path, matched ordinally, so case matters.
    /// </summary>
    public const string ThresholdKey = "compression.threshold";
    public const string TargetRatioKey = "compression.target_ratio";
    public const string ProtectFirstNKey = "compression.protect_first_n";
    public const string ProtectLastNKey = "compression.protect_last_n";
    public const string HardLimitKey = "compression.hygiene_hard_message_limit";
    public const string EngineKey = "context.engine";
    public const string EnabledKey = "compression.enabled";

    /// <summary>
    /// Read only, to report the context length; no plan field ever produces an edit for it.
    /// </summary>
    public const string ContextLengthKey = "model.context_length";
    /// <summary>
    /// Compared case-insensitively by EngineIsCompressor, so "Compressor" also passes.
    /// </summary>
    public const string CompressorEngine = "compressor";

    // Smallest explicit model.context_length accepted; smaller values are reported as below the minimum.
    public const int MinimumContextLength = 64000;

    // Bounds for compression.target_ratio enforced by Validate.
    public const double TargetRatioMin = 0.1;
    public const double TargetRatioMax = 0.8;

    private readonly IAgentVersionProvider _versionProvider;

    public HermesContextHygieneTuner(IAgentVersionProvider versionProvider)
    {
        // A null provider fails at construction rather than later inside ApplyAsync.
        _versionProvider = versionProvider ?? throw new ArgumentNullException(nameof(versionProvider));
    }

    // The audited Hermes version, read from the catalog's one place for it.
    public static string ExpectedVersion => TuningCatalog.AuditedVersion(TuningAgent.Hermes);

    /// <summary>
    /// Takes one snapshot of the live config. Keys that are missing or unparsable come back null,
    /// except CompressionEnabled, which defaults to true.
    /// </summary>
    public HermesContextHygieneState ReadState()
    {
        var read = HermesConfigManager.Read();
        var root = TryParseRoot(read.RawText);
        if (root == null)
        {
            // A missing config or one that doesn't parse reports the same file-level fallback as a parsed config that
            // omits these keys.
            return new HermesContextHygieneState
            {
                ConfigExists = read.ConfigExists,
                Engine = null,
                CompressionEnabled = true,
                ContextLength = ContextLengthResolution.Unresolved(),
            };
        }

        // Each key is read independently, so a bad value in one key (for example threshold:
        // "high") nulls only that field and leaves the others intact.
        return new HermesContextHygieneState
        {
            ConfigExists = read.ConfigExists,
            Engine = ReadString(Resolve(root, EngineKey.Split('.'))),
            CompressionEnabled = ReadBool(Resolve(root, EnabledKey.Split('.'))) ?? true,
            Threshold = ReadDouble(Resolve(root, ThresholdKey.Split('.'))),
            TargetRatio = ReadDouble(Resolve(root, TargetRatioKey.Split('.'))),
            ProtectFirstN = ReadInt(Resolve(root, ProtectFirstNKey.Split('.'))),
            ProtectLastN = ReadInt(Resolve(root, ProtectLastNKey.Split('.'))),
            HardMessageLimit = ReadInt(Resolve(root, HardLimitKey.Split('.'))),
            ContextLength = ResolveContextLength(ReadInt(Resolve(root, ContextLengthKey.Split('.')))),
        };
    }

    /// <summary>
    /// A null or blank engine counts as the compressor, so a config with no context.engine setting
    /// is allowed to receive compression edits.
    /// </summary>
    public static bool EngineIsCompressor(string engine) =>
        string.IsNullOrWhiteSpace(engine) || string.Equals(engine, CompressorEngine, StringComparison.OrdinalIgnoreCase);

    // An absent value stays unresolved; a present value below the floor is reported as below the minimum.
    private static ContextLengthResolution ResolveContextLength(int? explicitValue)
    {
        if (!explicitValue.HasValue)
        {
            return ContextLengthResolution.Unresolved();
        }

        // Example: an explicit 32000 becomes BelowMinimum(32000), while 64000 exactly is accepted
        // as Explicit.
        if (explicitValue.Value < MinimumContextLength)
        {
            return ContextLengthResolution.BelowMinimum(explicitValue.Value);
        }

        return ContextLengthResolution.Explicit(explicitValue.Value);
    }

    /// <summary>
    /// Returns every broken rule as a message, not just the first. An empty list means the plan may
    /// be applied. Null fields are not checked, because unset knobs are never written.
    /// </summary>
    public IReadOnlyList<string> Validate(HermesContextHygienePlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var errors = new List<string>();
        if (!plan.Enabled)
        {
            // Nothing else is written while disabled, so the remaining fields describe nothing observable.
            return errors;
        }

        // Both ends are exclusive: 0.5 passes, while 0.0 and 1.0 are rejected.
        if (plan.Threshold is { } threshold && (threshold <= 0.0 || threshold >= 1.0))
        {
            errors.Add("Compression threshold must be a fraction between 0 and 1 (exclusive), e.g. 0.5.");
        }

        // Both ends are inclusive: 0.1 and 0.8 pass, and 0.85 is rejected.
        if (plan.TargetRatio is { } ratio && (ratio < TargetRatioMin || ratio > TargetRatioMax))
        {
            // Hermes clamps silently, so an out-of-range save would apply without error but change behavior at init.
            errors.Add($"Target ratio must be between {TargetRatioMin:0.0#} and {TargetRatioMax:0.0#} " +
                       "(Hermes silently clamps values outside this range).");
        }

        if (plan.ProtectFirstN is { } protectFirst && protectFirst < 0)
        {
            errors.Add("Protect-first-N must be 0 or greater.");
        }

        if (plan.ProtectLastN is { } protectLast && protectLast < 0)
        {
            errors.Add("Protect-last-N must be 0 or greater.");
        }

        // Zero is rejected here, unlike the protect counts, which accept zero.
        if (plan.HardMessageLimit is { } hardLimit && hardLimit <= 0)
        {
            errors.Add("The hard message limit must be a positive whole number, or left unset.");
        }

        // This check runs only when both values are set. Its conditions match the two single-field
        // checks above, so an out-of-range pair reports this message in addition to theirs.
        if (plan.Threshold is { } thr && plan.TargetRatio is { } ratioV)
        {
            if (thr <= 0.0 || thr >= 1.0 || ratioV < TargetRatioMin || ratioV > TargetRatioMax)
            {
                errors.Add("Threshold and target ratio together do not describe a valid compression window.");
            }
        }

        return errors;
    }

    /// <summary>
    /// Runs validate, then the gates, then edit building, then a single save. Each early return
    /// carries currentLedger unchanged, so the caller's ownership record stays accurate when
    /// nothing was written.
    /// </summary>
    public async Task<HermesContextHygieneApplyResult> ApplyAsync(
        HermesContextHygienePlan plan,
        IReadOnlyList<HermesFailoverOwnedKey> currentLedger,
        string? gatewayUrl,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // A null ledger is treated as owning no keys.
        currentLedger ??= [];

        var validationErrors = Validate(plan);
        if (validationErrors.Count > 0)
        {
            return new HermesContextHygieneApplyResult
            {
                Outcome = HermesContextHygieneOutcome.ValidationFailed,
                Message = "The compression settings did not validate.",
                ValidationErrors = validationErrors,
                OwnedKeys = currentLedger,
            };
        }

        var state = ReadState();
        var desiredValues = BuildDesiredValues(plan);
        // The engine and version gates apply only when there is something to write. A plan that is
        // disabled or empty only reverts owned keys, and it goes ahead whatever the engine or
        // version.
        if (desiredValues.Count > 0)
        {
            if (!EngineIsCompressor(state.Engine))
            {
                return new HermesContextHygieneApplyResult
                {
                    Outcome = HermesContextHygieneOutcome.EngineNotCompressor,
                    Message = $"Hermes's active context engine is '{state.Engine}', not the built-in compressor. " +
                              "These compression settings apply only to the compressor engine, so nothing was written.",
                    OwnedKeys = currentLedger,
                };
            }
            var version = await _versionProvider.GetRunningVersionAsync(TuningAgent.Hermes, ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(version))
            {
                return new HermesContextHygieneApplyResult
                {
                    Outcome = HermesContextHygieneOutcome.VersionUndetected,
                    DetectedVersion = version,
                    Message =
                        $"Could not detect the running Hermes version, so compression config was not written. " +
                        $"These settings target Hermes {ExpectedVersion}.",
                    OwnedKeys = currentLedger,
                };
            }
            // Example: a running "0.4.2" against an audited "0.4.0" passes, because both reduce to
            // "0.4".
            if (!VersionSupported(version, ExpectedVersion))
            {
                return new HermesContextHygieneApplyResult
                {
                    Outcome = HermesContextHygieneOutcome.VersionUnsupported,
                    DetectedVersion = version,
                    Message = $"These compression settings target Hermes {ExpectedVersion}, but {version} is " +
                              "running. Nothing was written.",
                    OwnedKeys = currentLedger,
                };
            }
        }

        // Reverting only does not depend on the running version.
        string? detectedVersion = null;
        if (desiredValues.Count > 0)
        {
            // The version is fetched again here only to report it in the result. It stays null
            // when the call only reverts.
            detectedVersion = await _versionProvider.GetRunningVersionAsync(TuningAgent.Hermes, ct).ConfigureAwait(false);
        }

        // Prior values come from the ledger when a key is already owned, otherwise from the current config.
        var ledgerByPath = currentLedger.ToDictionary(k => k.Path, StringComparer.Ordinal);
        var root = TryParseRoot(HermesConfigManager.Read().RawText);

        var edits = new List<HermesStructuredEdit>();
        var newLedger = new List<HermesFailoverOwnedKey>();

        foreach (var (path, desired) in desiredValues)
        {
            // Example: the user had threshold 0.7. The first apply writes 0.5 and records a prior
            // of 0.7. A later apply of 0.6 takes the prior from the ledger, which is 0.7, not the
            // 0.5 now in the config. Revert therefore still restores 0.7.
            JsonNode? prior = ledgerByPath.TryGetValue(path, out var owned)
                ? owned.PriorValue
                : (root == null ? null : YamlToJson(Resolve(root, path.Split('.'))));

            // Every desired key produces a SetScalar edit, even when the config already holds that
            // value.
            edits.Add(new HermesStructuredEdit(path, HermesEditKind.SetScalar, desired));
            newLedger.Add(new HermesFailoverOwnedKey { Path = path, Kind = HermesEditKind.SetScalar, PriorValue = prior });
        }

        // Any key the plan no longer wants: revert it, or remove it if the user's file never had it.
        foreach (var stale in currentLedger)
        {
            // Reverted keys are left out of newLedger, so ownership of them ends with this call.
            if (!desiredValues.ContainsKey(stale.Path))
            {
                edits.Add(RevertEdit(stale));
            }
        }

        // Because every desired key produces an edit, this is reached only when the plan wants
        // nothing and the incoming ledger is empty.
        if (edits.Count == 0)
        {
            return new HermesContextHygieneApplyResult
            {
                Outcome = HermesContextHygieneOutcome.NoChange,
                DetectedVersion = detectedVersion,
                OwnedKeys = newLedger,
            };
        }

        // All sets and reverts go through in one call, so they succeed or fail together.
        var saveResult = HermesConfigManager.ApplyStructuredEdits(edits, gatewayUrl);
        var writeFailure = WriteFailure(saveResult);
        if (writeFailure != null)
        {
            // A failed write keeps the old ledger, since the config was not changed and the old
            // priors are still the ones to restore.
            return writeFailure with { OwnedKeys = currentLedger };
        }

        // Applied is reported whenever any key was set, even if stale keys were also reverted in
        // the same batch. Reverted is reported only when nothing was set.
        return new HermesContextHygieneApplyResult
        {
            Outcome = desiredValues.Count > 0
                ? HermesContextHygieneOutcome.Applied
                : HermesContextHygieneOutcome.Reverted,
            SnapshotId = saveResult.SnapshotId,
            DetectedVersion = detectedVersion,
            RestartRequired = RequiresRestart(edits),
            Warnings = saveResult.Warnings,
            OwnedKeys = newLedger,
        };
    }

    /// <summary>
    /// Undoes every key in the ledger without checking the engine or version. On success it returns
    /// an empty ledger; on a failed write it returns the same ledger so the call can be retried.
    /// </summary>
    public HermesContextHygieneApplyResult Revert(IReadOnlyList<HermesFailoverOwnedKey> ledger, string? gatewayUrl)
    {
        ledger ??= Array.Empty<HermesFailoverOwnedKey>();
        if (ledger.Count == 0)
        {
            return new HermesContextHygieneApplyResult
            {
                Outcome = HermesContextHygieneOutcome.NoChange,
                OwnedKeys = Array.Empty<HermesFailoverOwnedKey>(),
            };
        }

        var edits = ledger.Select(RevertEdit).ToList();
        var saveResult = HermesConfigManager.ApplyStructuredEdits(edits, gatewayUrl);
        var writeFailure = WriteFailure(saveResult);
        if (writeFailure != null)
        {
            return writeFailure with { OwnedKeys = ledger };
        }

        return new HermesContextHygieneApplyResult
        {
            Outcome = HermesContextHygieneOutcome.Reverted,
            SnapshotId = saveResult.SnapshotId,
            RestartRequired = RequiresRestart(edits),
            Warnings = saveResult.Warnings,
            OwnedKeys = Array.Empty<HermesFailoverOwnedKey>(),
        };
    }

    /// <summary>
    /// A disabled plan yields an empty map. ApplyAsync then reverts every owned key, and
    /// compression.enabled itself is never written.
    /// </summary>
    private static Dictionary<string, JsonNode> BuildDesiredValues(HermesContextHygienePlan plan)
    {
        // Only explicitly requested knobs become owned keys; unset ones remain Hermes/user territory.
        var desired = new Dictionary<string, JsonNode>(StringComparer.Ordinal);
        if (!plan.Enabled)
        {
            return desired;
        }

        if (plan.Threshold is { } threshold)
        {
            desired[ThresholdKey] = JsonValue.Create(threshold)!;
        }
        if (plan.TargetRatio is { } ratio)
        {
            desired[TargetRatioKey] = JsonValue.Create(ratio)!;
        }
        if (plan.ProtectFirstN is { } protectFirst)
        {
            // Integers are stored as long, the same type YamlToJson gives integer priors, so set
            // and revert values carry one numeric type.
            desired[ProtectFirstNKey] = JsonValue.Create((long)protectFirst)!;
        }
        if (plan.ProtectLastN is { } protectLast)
        {
            desired[ProtectLastNKey] = JsonValue.Create((long)protectLast)!;
        }
        if (plan.HardMessageLimit is { } hardLimit)
        {
            desired[HardLimitKey] = JsonValue.Create((long)hardLimit)!;
        }

        return desired;
    }

    // Restores the key's prior value, or removes the key when it had none.
    private static HermesStructuredEdit RevertEdit(HermesFailoverOwnedKey owned) =>
        owned.PriorValue != null
            ? new HermesStructuredEdit(owned.Path, owned.Kind, owned.PriorValue)
            : new HermesStructuredEdit(owned.Path, HermesEditKind.RemoveKey, (JsonNode?)null);

    // Any edit other than the hard message limit requires a restart before it takes effect.
    private static bool RequiresRestart(IEnumerable<HermesStructuredEdit> edits) =>
        edits.Any(e => !string.Equals(e.Path, HardLimitKey, StringComparison.Ordinal));

    /// <summary>
    /// Maps a save result to a WriteFailed outcome, or returns null for success. The failure result
    /// carries no ledger, so callers attach the correct one with a with-expression.
    /// </summary>
    private static HermesContextHygieneApplyResult? WriteFailure(HermesSaveResult result)
    {
        if (result.ParseFailed)
        {
            return new HermesContextHygieneApplyResult
            {
                Outcome = HermesContextHygieneOutcome.WriteFailed,
                Message = "The resulting config.yaml was not valid YAML; nothing was changed.",
            };
        }
        if (result is { Saved: false, Error: not null })
        {
            return new HermesContextHygieneApplyResult
            {
                Outcome = HermesContextHygieneOutcome.WriteFailed,
                Message = result.Error,
            };
        }
        return null;
    }

    /// <summary>
    /// Both sides are reduced to their first "digits.digits" run and compared as text. Example:
    /// "v1.2.9-beta" and "1.2" match, while "1.2" and "1.20" do not. An input with no such run is
    /// never supported.
    /// </summary>
    public static bool VersionSupported(string running, string audited)
    {
        // Matching on major.minor accepts any point release of the audited version.
        var runningMajorMinor = MajorMinor(running);
        var auditedMajorMinor = MajorMinor(audited);
        return runningMajorMinor != null
               && auditedMajorMinor != null
               && string.Equals(runningMajorMinor, auditedMajorMinor, StringComparison.Ordinal);
    }

    private static string? MajorMinor(string version)
    {
        if (string.IsNullOrWhiteSpace(version)) return null;
        var match = MajorMinorPattern.Match(version);
        // Only the first match counts, so in "2.1.3" the result is "2.1", and any suffix after
        // that is ignored.
        return match.Success ? $"{match.Groups[1].Value}.{match.Groups[2].Value}" : null;
    }

    private static readonly System.Text.RegularExpressions.Regex MajorMinorPattern =
        new(@"(\d+)\.(\d+)", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Returns null for empty text, for text that fails to parse, and for a document whose root is
    /// not a mapping (for example a top-level list). With several documents, only the first is
    /// read.
    /// </summary>
    private static YamlMappingNode? TryParseRoot(string? rawText)
    {
        if (string.IsNullOrWhiteSpace(rawText))
        {
            return null;
        }
        try
        {
            var yamlStream = new YamlStream();
            using (var sr = new StringReader(rawText))
            {
                yamlStream.Load(sr);
            }
            return yamlStream.Documents.Count > 0 ? yamlStream.Documents[0].RootNode as YamlMappingNode : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Walks one segment per mapping level. It returns null as soon as a segment is missing or an
    /// intermediate value is not a mapping; for example, "compression: true" makes any
    /// compression.* lookup null.
    /// </summary>
    private static YamlNode? Resolve(YamlMappingNode root, IReadOnlyList<string> segments)
    {
        YamlNode? node = root;
        foreach (var segment in segments)
        {
            if (node is not YamlMappingNode map)
            {
                return null;
            }
            node = Child(map, segment);
            if (node == null)
            {
                return null;
            }
        }
        return node;
    }

    /// <summary>
    /// Matches only scalar keys, by exact ordinal comparison. If a key appears twice, the first
    /// occurrence wins.
    /// </summary>
    private static YamlNode? Child(YamlMappingNode map, string key)
    {
        foreach (var pair in map.Children)
        {
            if (pair.Key is YamlScalarNode keyNode && string.Equals(keyNode.Value, key, StringComparison.Ordinal))
            {
                return pair.Value;
            }
        }
        return null;
    }

    /// <summary>
    /// An empty scalar reads as null, so a blank engine entry falls through to EngineIsCompressor's
    /// compressor default.
    /// </summary>
    private static string? ReadString(YamlNode? node) =>
        node is YamlScalarNode { Value: { Length: > 0 } value } ? value : null;

    /// <summary>
    /// Uses invariant culture and integer syntax only: "64000" parses, while "64k" or "64000.0"
    /// give null.
    /// </summary>
    private static int? ReadInt(YamlNode? node) =>
        node is YamlScalarNode s && int.TryParse(s.Value, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var n)
            ? n
            : null;

    private static double? ReadDouble(YamlNode? node) =>
        node is YamlScalarNode s && double.TryParse(s.Value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var d)
            ? d
            : null;

    /// <summary>
    /// Only true and false, in any case, are recognized. Any other spelling gives null, which
    /// ReadState turns into the default of true.
    /// </summary>
    private static bool? ReadBool(YamlNode? node)
    {
        if (node is not YamlScalarNode s || s.Value is not { } raw)
        {
            return null;
        }
        if (string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (string.Equals(raw, "false", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        return null;
    }

    // Re-reads each existing value as a typed JSON scalar so a ledger entry's prior value round-trips through
    // ApplyStructuredEdits' typed-set contract instead of being stringified.
    private static JsonNode? YamlToJson(YamlNode? node)
    {
        // Mappings, sequences and aliases yield null, the same value as a missing key.
        if (node is not YamlScalarNode scalar)
        {
            return null;
        }
        var raw = scalar.Value ?? string.Empty;
        // A quoted scalar stays a string, even when it looks like a number, so '0.5' is restored
        // as text rather than as a double.
        if (scalar.Style is YamlDotNet.Core.ScalarStyle.SingleQuoted or YamlDotNet.Core.ScalarStyle.DoubleQuoted)
        {
            return JsonValue.Create(raw);
        }
        if (string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase))
        {
            return JsonValue.Create(true);
        }
        if (string.Equals(raw, "false", StringComparison.OrdinalIgnoreCase))
        {
            return JsonValue.Create(false);
        }
        // Integers are tried before doubles, so "3" comes back as the long 3, not 3.0.
        if (long.TryParse(raw, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var l))
        {
            return JsonValue.Create(l);
        }
        if (double.TryParse(raw, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var d))
        {
            return JsonValue.Create(d);
        }
        // A plain scalar that is not a boolean or a number is kept as its raw text.
        return JsonValue.Create(raw);
    }
}
