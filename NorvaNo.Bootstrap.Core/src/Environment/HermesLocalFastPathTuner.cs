using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using NorvaNo.Bootstrap.Core.LocalModels;
using NorvaNo.Bootstrap.Core.Tuning;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Entry mutations for Hermes' local-model fast path — the
/// <c>custom_providers</c> registration and <c>delegation.*</c>
/// routing — executed through the shared structured-save engine.
///
/// <para>
/// <c>custom_providers</c> is a LIST: the NorvaNo-owned entry is the one
/// keyed by the chosen name — any other entries already in the list are
/// preserved. Revert therefore surgically removes only the entries whose
/// <c>name</c> is NorvaNo-owned, leaving the rest of the list untouched,
/// and removes the key entirely when nothing else remains.
/// </para>
/// </summary>
public sealed class HermesLocalFastPathTuner
{
    /// <summary>
    /// Name the entry registers under by default.
    /// </summary>
    public const string DefaultProviderName = "norvano-local";

    public const string CustomProvidersKey = "custom_providers";

    /// <summary>
    /// Hermes' <c>api_mode</c> for an OpenAI-chat-compatible endpoint, which
    /// is what the local Ollama server speaks.
    /// </summary>
    public const string ApiModeOpenAiCompatible = "chat_completions";

    public const string DelegationBaseUrlKey = "delegation.base_url";
    public const string DelegationModelKey = "delegation.model";

    private readonly IAgentVersionProvider _versionProvider;

    public HermesLocalFastPathTuner(IAgentVersionProvider versionProvider)
    {
        _versionProvider = versionProvider ?? throw new ArgumentNullException(nameof(versionProvider));
    }

    /// <summary>
    /// The audited Hermes version this tuner targets
    /// (<see cref="TuningCatalog.AuditedVersion"/>). A detected version
    /// outside it reports <see cref="HermesLocalFastPathOutcome.VersionUnsupported"/>
    /// and everything stays unchanged.
    /// </summary>
    public static string ExpectedVersion => TuningCatalog.AuditedVersion(TuningAgent.Hermes);

    /// <summary>
    /// The local OpenAI-compatible server endpoint (the bundled Ollama) — the
    /// ONLY endpoint either fast-path surface writes.
    /// </summary>
    public static string LocalBaseUrl => "http://127.0.0.1:11434/v1";

    // --- read --------------------------------------------------------------

    /// <summary>
    /// Reads the current fast-path footprint of the live config into a
    /// <see cref="HermesLocalFastPathState"/>, without writing anything. The
    /// raw text is read once so the in-list-ness check and the delegation
    /// routing come from the same snapshot.
    /// </summary>
    public HermesLocalFastPathState ReadState(string? ownedProviderName = null)
    {
        var read = HermesConfigManager.Read();
        // An unparsable or empty file yields a null root, and every read below then reports
        // absence rather than throwing.
        var doc = TryParseRoot(read.RawText);

        var customNames = new List<string>();
        if (doc is not null
            && Resolve(doc, [CustomProvidersKey]) is YamlSequenceNode seq)
        {
            foreach (var child in seq.Children.OfType<YamlMappingNode>())
            {
                var name = ReadString(Child(child, "name"));
                // Unnamed or blank-named entries are skipped, so they never collide with or count
                // as the owned provider.
                if (name is { Length: > 0 })
                    customNames.Add(name);
            }
        }

        var delegationBaseUrl = doc is null
            ? null
            : ReadString(Resolve(doc, ["delegation", "base_url"]));
        var delegationModel = doc is null
            ? null
            : ReadString(Resolve(doc, ["delegation", "model"]));

        // Only a non-blank owned name can count as registered; membership is case-insensitive,
        // matching how entries are stripped.
        var ownedRegistered = !string.IsNullOrWhiteSpace(ownedProviderName)
            && customNames.Contains(ownedProviderName!, StringComparer.OrdinalIgnoreCase);

        return new HermesLocalFastPathState
        {
            ConfigExists = read.ConfigExists,
            CustomProviderNames = customNames,
            OwnedProviderRegistered = ownedRegistered,
            DelegationBaseUrl = delegationBaseUrl,
            DelegationModel = delegationModel,
            DelegationRoutedLocal = string.Equals(delegationBaseUrl, LocalBaseUrl, StringComparison.Ordinal),
        };
    }

    // --- validate ----------------------------------------------------------

    /// <summary>
    /// Validates a proposed <paramref name="plan"/> against the local
    /// server's actual availability BEFORE anything is written. Returns the
    /// list of user-visible errors; empty when the plan is saveable.
    /// </summary>
    public IReadOnlyList<string> Validate(
        HermesLocalFastPathPlan plan,
        HermesAuxLocalAvailability availability,
        string? previousProviderName = null)
    {
        ArgumentNullException.ThrowIfNull(plan);
        availability ??= HermesAuxLocalAvailability.Unavailable;

        var errors = new List<string>();
        if (!plan.RegisterLocalProvider && !plan.DelegateToLocal)
            return errors; // a valid "change nothing" plan

        // With an unavailable server no field-level errors are reported; the single availability
        // error is returned on its own.
        if (!availability.Available)
        {
            errors.Add("The local Ollama endpoint is not available (no supervised server, or no pulled model). Set up the local model fast path first, then register it for Hermes.");
            return errors;
        }

        if (plan.RegisterLocalProvider)
        {
            var name = plan.ProviderName?.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                errors.Add("Choose a name for the registered local provider.");
            }
            else
            {
                // Reject a collision with an ALIEN entry. A previously
                // NorvaNo-owned name (`previousProviderName`) is fine —
                // that's a rename and we strip the old one when applying.
                var ledgerNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (!string.IsNullOrWhiteSpace(previousProviderName))
                    ledgerNames.Add(previousProviderName!);

                // The live config is re-read here, so the collision check reflects the file at
                // validation time, not the plan's assumptions.
                var existing = ReadState(previousProviderName);
                // Names are compared case-insensitively, so "Local" collides with an existing
                // "local" unless that name is the previously owned one.
                if (existing.CustomProviderNames.Any(n =>
                        string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) &&
                    !ledgerNames.Contains(name!))
                {
                    errors.Add($"A custom provider named '{name}' already exists in config.yaml and is not managed by NorvaNo. Choose a different name so an existing endpoint is not overwritten.");
                }
            }
        }

        if (plan.DelegateToLocal)
        {
            var model = plan.DelegationModel?.Trim();
            if (string.IsNullOrWhiteSpace(model))
                errors.Add("Choose a pulled local model to route delegated subagents to.");
            else if (!availability.PulledModels.Contains(model!))
                errors.Add($"'{model}' is not a model pulled on the local Ollama server. Pull it first, or pick one that is already available.");
        }

        return errors;
    }

    // --- apply -------------------------------------------------------------

    /// <summary>
    /// Applies <paramref name="plan"/> through
    /// <see cref="HermesConfigManager.ApplyStructuredEdits"/> once the running
    /// Hermes version is detected and matches <see cref="ExpectedVersion"/>.
    /// The custom_providers entry and the delegation.* keys are ledgered per
    /// key so each can be reverted on its own.
    /// </summary>
    public async Task<HermesLocalFastPathApplyResult> ApplyAsync(
        HermesLocalFastPathPlan plan,
        HermesAuxLocalAvailability availability,
        IReadOnlyList<HermesFailoverOwnedKey> currentLedger,
        string? previousProviderName,
        string? gatewayUrl,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        availability ??= HermesAuxLocalAvailability.Unavailable;
        currentLedger ??= Array.Empty<HermesFailoverOwnedKey>();

        var validationErrors = Validate(plan, availability, previousProviderName);
        if (validationErrors.Count > 0)
        {
            return new HermesLocalFastPathApplyResult
            {
                Outcome = HermesLocalFastPathOutcome.ValidationFailed,
                Message = "The local fast-path settings did not validate.",
                ValidationErrors = validationErrors,
                OwnedKeys = currentLedger,
            };
        }

        var anySurface = plan.RegisterLocalProvider || plan.DelegateToLocal;
        if (anySurface)
        {
            var running = await _versionProvider.GetRunningVersionAsync(
                TuningAgent.Hermes, ct).ConfigureAwait(false);
            // An undetected or unsupported version writes nothing.
            if (string.IsNullOrWhiteSpace(running))
            {
                return new HermesLocalFastPathApplyResult
                {
                    Outcome = HermesLocalFastPathOutcome.VersionUndetected,
                    DetectedVersion = running,
                    Message = "Could not detect the running Hermes version, so the local fast path was not written. These settings target Hermes " + ExpectedVersion + ".",
                    OwnedKeys = currentLedger,
                };
            }
            if (!HermesAuxModelTuner.VersionSupported(running, ExpectedVersion))
            {
                return new HermesLocalFastPathApplyResult
                {
                    Outcome = HermesLocalFastPathOutcome.VersionUnsupported,
                    DetectedVersion = running,
                    Message = $"These local fast-path settings target Hermes {ExpectedVersion}, but {running} is running. Nothing was written.",
                    OwnedKeys = currentLedger,
                };
            }
        }

        // The version is queried a second time here rather than reusing the value checked above,
        // so the reported version comes from a separate call; when no surface is requested nothing
        // is queried and the result carries null.
        var detectedVersion = anySurface
            ? await _versionProvider.GetRunningVersionAsync(TuningAgent.Hermes, ct).ConfigureAwait(false)
            : null;

        var read = HermesConfigManager.Read();
        var doc = TryParseRoot(read.RawText);
        // ToDictionary throws on duplicate paths, so the incoming ledger must hold each path at
        // most once.
        var ownedByPath = currentLedger.ToDictionary(k => k.Path, StringComparer.Ordinal);

        // Every name this write owns for registration: the previously
        // recorded name (on a rename) plus the one being registered.
        var stripNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(previousProviderName))
            stripNames.Add(previousProviderName!);
        if (plan.RegisterLocalProvider && !string.IsNullOrWhiteSpace(plan.ProviderName))
            stripNames.Add(plan.ProviderName!.Trim());

        var edits = new List<HermesStructuredEdit>();
        var newLedger = new List<HermesFailoverOwnedKey>();
        var currentCustom = ReadCustomProvidersArray(doc);

        if (plan.RegisterLocalProvider)
        {
            // Entries not owned by this write are preserved as they are; the
            // owned entry is added at the tail.
            var tail = new JsonArray();
            if (currentCustom is not null)
            {
                foreach (var node in currentCustom)
                {
                    // Both the previous and the new name are stripped before the fresh entry is
                    // appended, so a rename leaves exactly one owned entry and a re-apply never
                    // duplicates it.
                    if (node is JsonObject entry && EntryName(entry) is { } name && stripNames.Contains(name))
                        continue;
                    tail.Add(node?.DeepClone());
                }
            }
            // The owned entry always goes last; the order of foreign entries is preserved.
            tail.Add(BuildOwnedEntry(plan.ProviderName!.Trim(), availability));
            edits.Add(new HermesStructuredEdit(
                CustomProvidersKey,
                HermesEditKind.UpsertBlock,
                tail));

            // An existing ledger entry keeps the prior value from the first apply, so repeated
            // applies never overwrite the true original with NorvaNo's own earlier list; only a
            // first registration snapshots the current list.
            var priorCustom = ownedByPath.TryGetValue(CustomProvidersKey, out var ownedCustom)
                ? ownedCustom.PriorValue
                : currentCustom?.DeepClone();
            newLedger.Add(new HermesFailoverOwnedKey
            {
                Path = CustomProvidersKey,
                Kind = HermesEditKind.UpsertBlock,
                PriorValue = priorCustom,
            });
        }
        else if (ownedByPath.ContainsKey(CustomProvidersKey))
        {
            // Registration off: strip the entries this write owns.
            var removal = BuildCustomProvidersRemoval(currentCustom, stripNames);
            if (removal is not null)
                edits.Add(removal);
        }

        void SetKey(string path, JsonNode? value)
        {
            JsonNode? prior;
            // A key already owned keeps its original prior value; otherwise the current value at
            // the dotted path becomes the prior, and null there means the key will be removed on
            // revert.
            if (ownedByPath.TryGetValue(path, out var owned))
                prior = owned.PriorValue;
            else
                prior = doc is null ? null : YamlToJson(Resolve(doc, path.Split('.')));

            edits.Add(new HermesStructuredEdit(path, HermesEditKind.SetScalar, value));
            newLedger.Add(new HermesFailoverOwnedKey
            {
                Path = path,
                Kind = HermesEditKind.SetScalar,
                PriorValue = prior,
            });
        }

        var delegation = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
        if (plan.DelegateToLocal)
        {
            delegation[DelegationBaseUrlKey] = JsonValue.Create(LocalBaseUrl);
            delegation[DelegationModelKey] = JsonValue.Create(plan.DelegationModel!.Trim());
        }

        foreach (var (path, value) in delegation)
            SetKey(path, value);

        // Revert any ledgered delegation.* key this plan leaves untouched, so
        // turning delegation off (or skipping it) is a true no-op rather than
        // leaving the previously routed local model behind.
        foreach (var owned in currentLedger)
        {
            if (owned.Path.StartsWith("delegation.", StringComparison.Ordinal)
                && !delegation.ContainsKey(owned.Path))
            {
                edits.Add(RevertEdit(owned));
            }
        }

        // Zero edits happens when no surface is requested and nothing is ledgered, or registration
        // is off and the list holds no owned entry; the config is then not written at all.
        if (edits.Count == 0)
        {
            return new HermesLocalFastPathApplyResult
            {
                Outcome = HermesLocalFastPathOutcome.NoChange,
                DetectedVersion = detectedVersion,
                OwnedKeys = newLedger,
            };
        }

        var save = HermesConfigManager.ApplyStructuredEdits(edits, gatewayUrl);
        var writeFailure = WriteFailure(save);
        if (writeFailure is not null)
            return writeFailure with { OwnedKeys = currentLedger };

        // With no surface requested, any edits can only be reverts of earlier owned keys, so the
        // outcome is reported as Reverted.
        return new HermesLocalFastPathApplyResult
        {
            Outcome = anySurface
                ? HermesLocalFastPathOutcome.Applied
                : HermesLocalFastPathOutcome.Reverted,
            SnapshotId = save.SnapshotId,
            DetectedVersion = detectedVersion,
            RestartRequired = true,
            Warnings = save.Warnings,
            OwnedKeys = newLedger,
        };
    }

    // --- revert ------------------------------------------------------------

    /// <summary>
    /// Restores every key in the ownership <paramref name="ledger"/> back to
    /// its pre-apply prior value. custom_providers gets a surgical path —
    /// only the entries whose name is owned are removed from the current
    /// list — so anything else that changed the list after us is NEVER
    /// clobbered. An EMPTY ledger reverts nothing.
    /// </summary>
    public HermesLocalFastPathApplyResult Revert(
        string? ownedProviderName,
        IReadOnlyList<HermesFailoverOwnedKey>? ledger,
        string? gatewayUrl)
    {
        ledger ??= Array.Empty<HermesFailoverOwnedKey>();
        if (ledger.Count == 0)
        {
            return new HermesLocalFastPathApplyResult
            {
                Outcome = HermesLocalFastPathOutcome.NoChange,
                OwnedKeys = Array.Empty<HermesFailoverOwnedKey>(),
            };
        }

        var read = HermesConfigManager.Read();
        var currentRoot = TryParseRoot(read.RawText);

        var ownedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(ownedProviderName))
            ownedNames.Add(ownedProviderName!);

        var customEdits = new List<HermesStructuredEdit>();
        foreach (var owned in ledger)
        {
            // custom_providers is never restored from its ledgered prior value here; only the
            // owned entries are stripped from the live list, so entries added by others after the
            // apply survive.
            if (string.Equals(owned.Path, CustomProvidersKey, StringComparison.Ordinal))
            {
                var removal = BuildCustomProvidersRemoval(
                    ReadCustomProvidersArray(currentRoot), ownedNames);
                if (removal is not null)
                    customEdits.Add(removal);
                continue;
            }

            // Scalar keys are restored from the ledger (or removed when they had no prior value)
            // regardless of what they hold now.
            customEdits.Add(RevertEdit(owned));
        }

        if (customEdits.Count == 0)
        {
            return new HermesLocalFastPathApplyResult
            {
                Outcome = HermesLocalFastPathOutcome.NoChange,
                OwnedKeys = Array.Empty<HermesFailoverOwnedKey>(),
            };
        }

        var save = HermesConfigManager.ApplyStructuredEdits(customEdits, gatewayUrl);
        var writeFailure = WriteFailure(save);
        if (writeFailure is not null)
            return writeFailure with { OwnedKeys = ledger };

        return new HermesLocalFastPathApplyResult
        {
            Outcome = HermesLocalFastPathOutcome.Reverted,
            SnapshotId = save.SnapshotId,
            RestartRequired = true,
            Warnings = save.Warnings,
            OwnedKeys = Array.Empty<HermesFailoverOwnedKey>(),
        };
    }

    internal static JsonObject BuildOwnedEntry(
        string providerName, HermesAuxLocalAvailability availability)
    {
        var entry = new JsonObject
        {
            ["name"] = providerName,
            ["base_url"] = LocalBaseUrl,
            ["api_mode"] = ApiModeOpenAiCompatible,
        };

        // The per-model map for sessions routed through this provider. Only
        // models pulled on the local server are listed.
        var matrixContexts = OllamaModelMatrix.Load()
            .Where(m => m.RecommendedNumCtx > 0)
            .GroupBy(m => m.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().RecommendedNumCtx, StringComparer.Ordinal);
        var models = new JsonObject();
        // Models are emitted in ordinal order so repeated applies with the same pulled set produce
        // identical YAML.
        foreach (var pulled in availability.PulledModels.OrderBy(m => m, StringComparer.Ordinal))
        {
            var node = new JsonObject();
            // context_length is written only for models the matrix knows; supports_vision is
            // always written, false when not listed as vision-capable.
            if (matrixContexts.TryGetValue(pulled, out var ctx))
                node["context_length"] = ctx;
            node["supports_vision"] = availability.VisionCapableModels.Contains(pulled);
            models[pulled] = node;
        }
        // An empty pulled set leaves the models key out instead of writing an empty map.
        if (models.Count > 0)
            entry["models"] = models;
        return entry;
    }

    /// <summary>
    /// Removes only the entries whose <c>name</c> is a NorvaNo-owned name
    /// from the current list — or yields null when that list has no owned
    /// entries to strip. The surgical half of custom_providers revert.
    /// </summary>
    internal static HermesStructuredEdit? BuildCustomProvidersRemoval(
        JsonArray? currentCustom,
        IReadOnlySet<string> namesToStrip)
    {
        if (currentCustom is null)
            return null;

        var remaining = new JsonArray();
        var stripped = false;
        foreach (var node in currentCustom)
        {
            // Entries that are not objects or whose name is not a string are never stripped, only
            // deep-cloned forward.
            if (node is JsonObject entry && EntryName(entry) is { } name && namesToStrip.Contains(name))
            {
                stripped = true;
                continue;
            }
            remaining.Add(node?.DeepClone());
        }

        // Returning null when nothing matched avoids rewriting the list and producing a spurious
        // save.
        if (!stripped)
            return null;

        // A now-empty list restores absence; otherwise the rest remains.
        return remaining.Count == 0
            ? new HermesStructuredEdit(CustomProvidersKey, HermesEditKind.RemoveKey, null)
            : new HermesStructuredEdit(CustomProvidersKey, HermesEditKind.UpsertBlock, remaining);
    }

    private static string? EntryName(JsonObject entry)
        => entry["name"] is JsonValue value && value.TryGetValue<string>(out var name) ? name : null;

    /// <summary>
    /// The exact inverse of one ledgered edit: restore the prior value, or
    /// remove the key when it did not exist before.
    /// </summary>
    private static HermesStructuredEdit RevertEdit(HermesFailoverOwnedKey owned)
    {
        // A null prior means the key was absent before the apply, so the inverse is removal rather
        // than writing null.
        return owned.PriorValue is not null
            ? new HermesStructuredEdit(owned.Path, owned.Kind, owned.PriorValue)
            : new HermesStructuredEdit(owned.Path, HermesEditKind.RemoveKey, null);
    }

    /// <summary>
    /// Maps a failed save onto a WriteFailed result; null when the write
    /// succeeded.
    /// </summary>
    private static HermesLocalFastPathApplyResult? WriteFailure(HermesSaveResult result)
    {
        // A parse failure is checked first so its fixed message wins over any error text in the
        // same result.
        if (result.ParseFailed)
            return new HermesLocalFastPathApplyResult
            {
                Outcome = HermesLocalFastPathOutcome.WriteFailed,
                Message = "The resulting config.yaml was not valid YAML; nothing was changed.",
            };
        // An unsaved result without an error is not treated as a failure here.
        if (!result.Saved && result.Error is not null)
            return new HermesLocalFastPathApplyResult
            {
                Outcome = HermesLocalFastPathOutcome.WriteFailed,
                Message = result.Error,
            };
        return null;
    }

    private static JsonArray? ReadCustomProvidersArray(YamlMappingNode? root)
    {
        if (root is null || Resolve(root, [CustomProvidersKey]) is not YamlSequenceNode seq)
            return null;

        var array = new JsonArray();
        foreach (var child in seq.Children)
            array.Add(YamlToJson(child));
        return array;
    }

    private static YamlMappingNode? TryParseRoot(string? rawText)
    {
        if (string.IsNullOrWhiteSpace(rawText))
            return null;

        try
        {
            var yaml = new YamlStream();
            using var reader = new StringReader(rawText);
            yaml.Load(reader);
            // Only the first YAML document is considered, and a non-mapping root counts as no
            // config.
            return yaml.Documents.Count > 0
                ? yaml.Documents[0].RootNode as YamlMappingNode
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static YamlNode? Resolve(YamlMappingNode root, IReadOnlyList<string> segments)
    {
        YamlNode? current = root;
        foreach (var segment in segments)
        {
            // Descent stops on any non-mapping node, so a scalar "delegation" resolves
            // "delegation.model" to null rather than throwing.
            if (current is not YamlMappingNode mapping)
                return null;
            current = Child(mapping, segment);
            if (current is null)
                return null;
        }
        return current;
    }

    private static YamlNode? Child(YamlMappingNode map, string key)
    {
        foreach (var pair in map.Children)
        {
            // Keys match only as ordinal, case-sensitive scalars; complex keys are never matched.
            if (pair.Key is YamlScalarNode scalar &&
                string.Equals(scalar.Value, key, StringComparison.Ordinal))
            {
                return pair.Value;
            }
        }
        return null;
    }

    private static string? ReadString(YamlNode? node) =>
        node is YamlScalarNode scalar && scalar.Value is { Length: > 0 } value ? value : null;

    private static JsonNode? YamlToJson(YamlNode? node)
    {
        switch (node)
        {
            case null:
                return null;
            case YamlScalarNode scalar:
                return ScalarToJson(scalar);
            case YamlSequenceNode seq:
            {
                var array = new JsonArray();
                foreach (var child in seq.Children)
                    array.Add(YamlToJson(child));
                return array;
            }
            case YamlMappingNode map:
            {
                var obj = new JsonObject();
                foreach (var pair in map.Children)
                {
                    // Mapping entries with non-scalar or null keys are dropped from the JSON form.
                    if (pair.Key is YamlScalarNode keyScalar && keyScalar.Value is { } key)
                        obj[key] = YamlToJson(pair.Value);
                }
                return obj;
            }
        }
        return null;
    }

    private static JsonNode? ScalarToJson(YamlScalarNode scalar)
    {
        var text = scalar.Value ?? string.Empty;
        // Quoted scalars stay strings, so '123' or "true" survive a round trip as text instead of
        // becoming a number or boolean.
        if (scalar.Style is ScalarStyle.SingleQuoted or ScalarStyle.DoubleQuoted)
            return JsonValue.Create(text);

        // Plain scalars are tried as boolean, then 64-bit integer, then double; "8192" becomes a
        // long and "0.5" a double, while "1e400" overflows to infinity rather than failing the
        // parse, and a long-overflowing integer falls through to double.
        if (string.Equals(text, "true", StringComparison.OrdinalIgnoreCase))
            return JsonValue.Create(true);
        if (string.Equals(text, "false", StringComparison.OrdinalIgnoreCase))
            return JsonValue.Create(false);
        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer))
            return JsonValue.Create(integer);
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var real))
            return JsonValue.Create(real);

        // Anything else, including null-like words such as "~", stays a string.
        return JsonValue.Create(text);
    }
}
