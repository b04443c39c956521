using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using NorvaNo.Bootstrap.Core.Tuning;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Manages Hermes's OpenRouter <i>provider</i> routing preferences — the <c>provider_routing</c>
/// block in <c>~/.hermes/config.yaml</c>, which steers OpenRouter's own model→sub-provider
/// selection (Anthropic vs DeepInfra vs Google, etc.) by latency, throughput or price.
///
/// <para>This is provider routing (OpenRouter picks the provider of a model you already chose),
/// not model-family failover. These preferences ride on the request Hermes already sends to
/// OpenRouter.</para>
///
/// <para>The contract:</para>
/// <list type="bullet">
///   <item>Writes go through <see cref="HermesConfigManager.ApplyStructuredEdits"/>, which merges
///   named leaves into the existing mapping rather than overwriting the full Hermes config.</item>
///   <item>Keys written: <c>provider_routing.sort</c> (scalar),
///   <c>provider_routing.order</c> / <c>provider_routing.only</c> /
///   <c>provider_routing.ignore</c> (sequences) and <c>provider_routing.require_parameters</c> /
///   <c>provider_routing.data_collection</c> (scalars). The written keys and their prior values
///   are returned as the owned-key ledger after the write is saved.</item>
///   <item><b>Version-aware.</b> Writes are validated against <see cref="ExpectedVersion"/>, sourced
///   from <see cref="TuningCatalog.AuditedVersion"/>. Any other Hermes version is reported as
///   unsupported and nothing is written. The comparison is major.minor-tolerant so a patch bump
///   does not strand a user; a minor or major bump is rejected.</item>
///   <item><b>Validated writes.</b> Preferences are validated before any write: sort keys and
///   data-collection settings are a known set, and sub-provider slugs are lowercase slug-shaped.
///   Slug validity deliberately does not enumerate OpenRouter's provider list, which would go stale.</item>
///   <item><b>OpenRouter presence.</b> Preferences are written only when OpenRouter looks
///   configured (an OpenRouter entry in <c>providers:</c> or <c>custom_providers:</c>, or an
///   <c>openrouter.ai</c> base URL); otherwise nothing is written and the reason is reported.</item>
/// </list>
/// </summary>
public sealed class HermesProviderRoutingTuner
{
    /// <summary>Sort preference key (<c>price</c> / <c>throughput</c> / <c>latency</c>).</summary>
    public const string SortKey = "provider_routing.sort";

    /// <summary>Explicit sub-provider priority sequence key.</summary>
    public const string OrderKey = "provider_routing.order";

    /// <summary>Allow-only sub-provider allowlist key.</summary>
    public const string OnlyKey = "provider_routing.only";

    /// <summary>Sub-provider denylist key.</summary>
    public const string IgnoreKey = "provider_routing.ignore";

    /// <summary>Whether OpenRouter must only route to providers supporting every request parameter.</summary>
    public const string RequireParametersKey = "provider_routing.require_parameters";

    /// <summary>Data-collection filter key (<c>allow</c> / <c>deny</c>).</summary>
    public const string DataCollectionKey = "provider_routing.data_collection";

    /// <summary>The mapping every routing key lives under.</summary>
    public const string RootKey = "provider_routing";

    /// <summary>OpenRouter's stable provider id, as it appears in <c>providers:</c>.</summary>
    public const string OpenRouterProviderId = "openrouter";

    /// <summary>Sort keys OpenRouter's <c>provider.sort</c> accepts.</summary>
    public static readonly IReadOnlySet<string> ValidSorts =
        new HashSet<string>(["price", "throughput", "latency"], StringComparer.Ordinal);

    /// <summary>Data-collection settings OpenRouter's <c>provider.data_collection</c> accepts.</summary>
    public static readonly IReadOnlySet<string> ValidDataCollection =
        new HashSet<string>(["allow", "deny"], StringComparer.Ordinal);

    /// <summary>
    /// Sub-provider slugs are lowercase ASCII with the occasional separator. This checks only
    /// the <i>shape</i> — never that the slug is one OpenRouter currently offers, because
    /// hard-coding that list would go stale.
    /// </summary>
    private static readonly Regex SlugPattern = new(@"^[a-z0-9][a-z0-9._/-]*$", RegexOptions.Compiled);

    /// <summary>A value to write at a key, with the kind of edit that writes it.</summary>
    private readonly record struct DesiredEdit(HermesEditKind Kind, JsonNode? Value);

    /// <summary>
    /// Captures the first two dotted numbers anywhere in the string, so "v1.4.2-beta" yields "1.4";
    /// extra parts and prefixes are ignored.
    /// </summary>
    private static readonly Regex MajorMinorPattern = new(@"(\d+)\.(\d+)", RegexOptions.Compiled);

    private readonly IAgentVersionProvider _versionProvider;

    public HermesProviderRoutingTuner(IAgentVersionProvider versionProvider)
    {
        // The provider is required because every write that sets values checks the running
        // version.
        _versionProvider = versionProvider ?? throw new ArgumentNullException(nameof(versionProvider));
    }

    /// <summary>
    /// The Hermes version range this tuner targets - the audited major.minor from
    /// <see cref="TuningCatalog"/>.
    /// </summary>
    public static string ExpectedVersion => TuningCatalog.AuditedVersion(TuningAgent.Hermes);

    // ---- read ----------------------------------------------------------------------------

    /// <summary>Reads the current <c>provider_routing</c> block from <c>config.yaml</c>.</summary>
    public HermesProviderRoutingState ReadState()
    {
        HermesConfigReadResult read = HermesConfigManager.Read();
        // An unparsable config is treated the same as a missing one.
        YamlMappingNode? root = TryParseRoot(read.RawText);

        // An unreadable or empty config yields an all-unset state rather than a throw.
        if (root is null)
        {
            return new HermesProviderRoutingState
            {
                ConfigExists = read.ConfigExists,
                OpenRouterConfigured = false,
            };
        }

        return new HermesProviderRoutingState
        {
            ConfigExists = read.ConfigExists,
            OpenRouterConfigured = HasOpenRouterProvider(root),
            Sort = ReadString(Resolve(root, SortKey.Split('.'))),
            Order = ReadStringSequence(Resolve(root, OrderKey.Split('.'))),
            Only = ReadStringSequence(Resolve(root, OnlyKey.Split('.'))),
            Ignore = ReadStringSequence(Resolve(root, IgnoreKey.Split('.'))),
            RequireParameters = ReadBool(Resolve(root, RequireParametersKey.Split('.'))),
            DataCollection = ReadString(Resolve(root, DataCollectionKey.Split('.'))),
        };
    }

    /// <summary>
    /// Whether an OpenRouter provider looks configured, from two signals already in the file:
    /// a <c>providers:</c> entry named OpenRouter, or a <c>custom_providers:</c> entry named
    /// OpenRouter or based on an <c>openrouter.ai</c> URL.
    /// </summary>
    private static bool HasOpenRouterProvider(YamlMappingNode root)
    {
        if (Resolve(root, ["providers"]) is YamlMappingNode providers)
        {
            foreach (System.Collections.Generic.KeyValuePair<YamlNode, YamlNode> child in providers.Children)
            {
                // Only keys of the providers mapping are checked, case-insensitively, so
                // "OpenRouter:" counts; the values under them are not inspected.
                if (child.Key is YamlScalarNode { Value.Length: > 0 } name
                    && string.Equals(name.Value, OpenRouterProviderId, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        if (Resolve(root, ["custom_providers"]) is YamlSequenceNode custom)
        {
            foreach (YamlNode item in custom.Children)
            {
                // Entries that are not mappings, such as bare strings, are skipped instead of
                // failing the check.
                if (item is not YamlMappingNode entry)
                {
                    continue;
                }

                string? name = Scalar(entry, "name");
                string? baseUrl = Scalar(entry, "base_url");
                // Either a matching name or a base_url containing openrouter.ai is enough. The URL
                // test is a substring match, so any host or path that contains it qualifies.
                if ((name is not null && string.Equals(name, OpenRouterProviderId, StringComparison.OrdinalIgnoreCase))
                    || (baseUrl is not null && baseUrl.Contains("openrouter.ai", StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }
        }

        return false;
    }

    // ---- validate ------------------------------------------------------------------------

    /// <summary>Validates a plan without touching the file. Empty means all valid.</summary>
    public IReadOnlyList<string> Validate(HermesProviderRoutingPlan plan, HermesProviderRoutingState state)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(state);

        var errors = new List<string>();
        // A disabled plan is always valid, because it only reverts.
        if (!plan.Enabled)
        {
            return errors;
        }

        // Empty strings skip validation here because BuildDesiredValues ignores them too.
        if (plan.Sort is { Length: > 0 } sort && !ValidSorts.Contains(sort))
        {
            errors.Add($"Sort '{sort}' is not one of {string.Join(", ", ValidSorts)}.");
        }

        if (plan.DataCollection is { Length: > 0 } dataCollection && !ValidDataCollection.Contains(dataCollection))
        {
            errors.Add($"Data collection '{dataCollection}' must be one of {string.Join(", ", ValidDataCollection)}.");
        }

        ValidateSlugs(plan.Order, "Order", errors);
        ValidateSlugs(plan.Only, "Only", errors);
        ValidateSlugs(plan.Ignore, "Ignore", errors);

        return errors;
    }

    private static void ValidateSlugs(IReadOnlyList<string>? slugs, string where, List<string> errors)
    {
        if (slugs is null)
        {
            return;
        }

        // Duplicates are detected only among well-formed slugs. Ordinal comparison means
        // "Anthropic" fails the lowercase pattern before it can count as a duplicate of
        // "anthropic".
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (string slug in slugs)
        {
            // Each bad slug adds its own error and the loop goes on, so one call reports every bad
            // entry.
            if (string.IsNullOrWhiteSpace(slug) || !SlugPattern.IsMatch(slug))
            {
                errors.Add($"{where} contains an invalid sub-provider slug '{slug}'. Slugs are lowercase (letters, digits, and . _ / -), e.g. 'anthropic' or 'deepinfra'.");
                continue;
            }

            if (!seen.Add(slug))
            {
                errors.Add($"{where} lists '{slug}' more than once.");
            }
        }
    }

    // ---- apply ---------------------------------------------------------------------------

    /// <summary>Materializes the desired values by typed kind; sequences are written as arrays.</summary>
    private static Dictionary<string, DesiredEdit> BuildDesiredValues(HermesProviderRoutingPlan plan)
    {
        var desired = new Dictionary<string, DesiredEdit>(StringComparer.Ordinal);
        if (!plan.Enabled)
        {
            return desired;
        }

        // An empty string is treated like null, so it leaves the key unmanaged and does not clear
        // it.
        if (plan.Sort is { Length: > 0 } sort)
        {
            desired[SortKey] = new DesiredEdit(HermesEditKind.SetScalar, JsonValue.Create(sort));
        }

        if (plan.DataCollection is { Length: > 0 } dataCollection)
        {
            desired[DataCollectionKey] = new DesiredEdit(HermesEditKind.SetScalar, JsonValue.Create(dataCollection));
        }

        // True and false both serialize; only null is left alone.
        if (plan.RequireParameters is { } requireParameters)
        {
            desired[RequireParametersKey] = new DesiredEdit(HermesEditKind.SetScalar, JsonValue.Create(requireParameters));
        }

        // The three sequence keys are written as block sequences, not comma-joined scalars.
        AddSequence(desired, OrderKey, plan.Order);
        AddSequence(desired, OnlyKey, plan.Only);
        AddSequence(desired, IgnoreKey, plan.Ignore);

        return desired;
    }

    private static void AddSequence(Dictionary<string, DesiredEdit> desired, string key, IReadOnlyList<string>? slugs)
    {
        // An empty list is treated like null and adds no edit. If the key was owned before, it is
        // reverted rather than written as an empty sequence.
        if (slugs is not { Count: > 0 })
        {
            return;
        }

        var array = new JsonArray();
        foreach (string slug in slugs)
        {
            array.Add(JsonValue.Create(slug));
        }

        desired[key] = new DesiredEdit(HermesEditKind.UpsertBlock, array);
    }

    /// <summary>
    /// Applies the plan and reverts previously owned keys the plan no longer sets. Writes nothing
    /// unless it validates and, for a non-empty set of values, OpenRouter looks configured and the
    /// detected Hermes version is supported. A plan with no values to write only reverts, without
    /// a version check.
    /// </summary>
    public async Task<HermesProviderRoutingApplyResult> ApplyAsync(
        HermesProviderRoutingPlan plan,
        IReadOnlyList<HermesFailoverOwnedKey> currentLedger,
        string? gatewayUrl,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        currentLedger ??= Array.Empty<HermesFailoverOwnedKey>();

        // State is read before validation, but the write decision depends only on
        // OpenRouterConfigured; the other fields are not used here.
        HermesProviderRoutingState state = ReadState();
        IReadOnlyList<string> errors = Validate(plan, state);
        if (errors.Count > 0)
        {
            return new HermesProviderRoutingApplyResult
            {
                Outcome = HermesProviderRoutingOutcome.ValidationFailed,
                Message = "The provider-routing settings did not validate.",
                ValidationErrors = errors,
                OwnedKeys = currentLedger,
            };
        }

        Dictionary<string, DesiredEdit> desired = BuildDesiredValues(plan);
        // A disabled plan, or one whose fields are all null or empty, gives no desired values. It
        // goes through the revert-only path, which skips the OpenRouter and version checks.
        bool writing = desired.Count > 0;

        // The OpenRouter and version guards only gate writes; reverting always proceeds.
        if (writing)
        {
            if (!state.OpenRouterConfigured)
            {
                return new HermesProviderRoutingApplyResult
                {
                    Outcome = HermesProviderRoutingOutcome.OpenRouterNotConfigured,
                    Message = "OpenRouter is not configured, so provider routing was not written - these preferences only affect OpenRouter requests.",
                    OwnedKeys = currentLedger,
                };
            }

            string? detected = await _versionProvider.GetRunningVersionAsync(TuningAgent.Hermes, ct).ConfigureAwait(false);
            // A blank version counts as undetected and is reported separately from a mismatch, so
            // the user can tell missing detection apart from a wrong version.
            if (string.IsNullOrWhiteSpace(detected))
            {
                return new HermesProviderRoutingApplyResult
                {
                    Outcome = HermesProviderRoutingOutcome.VersionUndetected,
                    DetectedVersion = detected,
                    Message = $"Could not detect the running Hermes version, so provider routing was not written. " +
                              $"These settings target Hermes {ExpectedVersion}.",
                    OwnedKeys = currentLedger,
                };
            }

            if (!VersionSupported(detected, ExpectedVersion))
            {
                return new HermesProviderRoutingApplyResult
                {
                    Outcome = HermesProviderRoutingOutcome.VersionUnsupported,
                    DetectedVersion = detected,
                    Message = $"These provider-routing settings target Hermes {ExpectedVersion}, but {detected} " +
                              $"is running. Nothing was written.",
                    OwnedKeys = currentLedger,
                };
            }
        }

        // One fresh read of the config for every prior-value capture.
        string? detectedVersion = writing
            ? await _versionProvider.GetRunningVersionAsync(TuningAgent.Hermes, ct).ConfigureAwait(false)
            : null;
        // This second read is separate from ReadState, so prior values come from the file as it is
        // just before the edit.
        HermesConfigReadResult fresh = HermesConfigManager.Read();
        YamlMappingNode? freshRoot = TryParseRoot(fresh.RawText);

        // ToDictionary throws on duplicate paths, so the ledger must hold each path at most once.
        var currentByPath = currentLedger.ToDictionary(k => k.Path, StringComparer.Ordinal);
        var edits = new List<HermesStructuredEdit>();
        var owned = new List<HermesFailoverOwnedKey>();

        foreach ((string path, DesiredEdit edit) in desired)
        {
            // A key that is already owned keeps its original prior value, not the value this tuner
            // wrote last time. Re-applying must never overwrite the pre-tuner value with our own.
            if (currentByPath.TryGetValue(path, out HermesFailoverOwnedKey? existing))
            {
                edits.Add(new HermesStructuredEdit(path, edit.Kind, edit.Value));
                owned.Add(new HermesFailoverOwnedKey { Path = path, Kind = edit.Kind, PriorValue = existing.PriorValue });
            }
            else
            {
                // A key not already in the ledger records whatever the file holds now as its prior
                // value; a missing key records null, so a later revert removes it instead of
                // restoring it.
                JsonNode? prior = freshRoot is null ? null : YamlToJson(Resolve(freshRoot, path.Split('.')));
                edits.Add(new HermesStructuredEdit(path, edit.Kind, edit.Value));
                owned.Add(new HermesFailoverOwnedKey { Path = path, Kind = edit.Kind, PriorValue = prior });
            }
        }

        // Keys we previously wrote but no longer want managed are reverted, so tightening the
        // plan never strands a stale routing setting.
        foreach (HermesFailoverOwnedKey k in currentLedger)
        {
            if (!desired.ContainsKey(k.Path))
            {
                edits.Add(RevertEdit(k));
            }
        }

        // Nothing to write and nothing owned to revert, so the config file is left alone.
        if (edits.Count == 0)
        {
            return new HermesProviderRoutingApplyResult
            {
                Outcome = HermesProviderRoutingOutcome.NoChange,
                DetectedVersion = detectedVersion,
                OwnedKeys = owned,
            };
        }

        var result = HermesConfigManager.ApplyStructuredEdits(edits, gatewayUrl);
        HermesProviderRoutingApplyResult? failure = WriteFailure(result);
        if (failure is not null)
        {
            // On a failed write the caller keeps the ledger it passed in, because the file did not
            // change and those keys are still owned.
            return failure with { OwnedKeys = currentLedger };
        }

        return new HermesProviderRoutingApplyResult
        {
            // A plan with no values that only reverted earlier keys reports NoChange.
            Outcome = writing ? HermesProviderRoutingOutcome.Written : HermesProviderRoutingOutcome.NoChange,
            SnapshotId = result.SnapshotId,
            DetectedVersion = detectedVersion,
            RestartRequired = true,
            Warnings = result.Warnings,
            OwnedKeys = owned,
        };
    }

    /// <summary>Reverts every routing key this tuner owns.</summary>
    public HermesProviderRoutingApplyResult Revert(IReadOnlyList<HermesFailoverOwnedKey> ledger, string? gatewayUrl)
    {
        ledger ??= Array.Empty<HermesFailoverOwnedKey>();
        // An empty or null ledger means nothing is owned, so the file is not touched.
        if (ledger.Count == 0)
        {
            return new HermesProviderRoutingApplyResult
            {
                Outcome = HermesProviderRoutingOutcome.NoChange,
                OwnedKeys = [],
            };
        }

        // Every owned key is reverted in one batch, so all of them are restored together or none
        // is.
        HermesSaveResult result = HermesConfigManager.ApplyStructuredEdits(ledger.Select(RevertEdit).ToList(), gatewayUrl);

        HermesProviderRoutingApplyResult? failure = WriteFailure(result);
        if (failure is not null)
        {
            // A failed revert keeps the full ledger, so a later call can retry the same reverts.
            return failure with { OwnedKeys = ledger };
        }

        return new HermesProviderRoutingApplyResult
        {
            Outcome = HermesProviderRoutingOutcome.Reverted,
            SnapshotId = result.SnapshotId,
            RestartRequired = true,
            Warnings = result.Warnings,
            OwnedKeys = [],
        };
    }

    /// <summary>
    /// A null prior means the key did not exist before the tuner wrote it, so the revert deletes
    /// the key rather than writing null. A prior value is restored with the kind the tuner used, so
    /// sequences come back as blocks.
    /// </summary>
    private static HermesStructuredEdit RevertEdit(HermesFailoverOwnedKey owned) =>
        owned.PriorValue is not null
            ? new HermesStructuredEdit(owned.Path, owned.Kind, owned.PriorValue)
            : new HermesStructuredEdit(owned.Path, HermesEditKind.RemoveKey, null);

    /// <summary>Maps a non-saved <see cref="HermesSaveResult"/> onto a write-failure result.</summary>
    private static HermesProviderRoutingApplyResult? WriteFailure(HermesSaveResult result)
    {
        // A parse failure is checked before Saved, so it gets its own message even when an error
        // text is also present.
        if (result.ParseFailed)
        {
            return new HermesProviderRoutingApplyResult
            {
                Outcome = HermesProviderRoutingOutcome.WriteFailed,
                Message = "The resulting config.yaml was not valid YAML; nothing was changed.",
            };
        }

        // A result that is unsaved but has no error is not treated as a failure; the caller then
        // reports success.
        if (!result.Saved && result.Error is not null)
        {
            return new HermesProviderRoutingApplyResult
            {
                Outcome = HermesProviderRoutingOutcome.WriteFailed,
                Message = result.Error,
            };
        }

        return null;
    }

    // ---- version -------------------------------------------------------------------------

    /// <summary>
    /// Whether <paramref name="running"/> is in the audited <paramref name="audited"/> range.
    /// Major.minor-tolerant: a patch bump stays supported, a minor/major bump does not.
    /// </summary>
    public static bool VersionSupported(string? running, string audited)
    {
        string? runningRange = MajorMinor(running);
        string? auditedRange = MajorMinor(audited);
        // Both sides must parse. A running version with no dotted number pair, such as "dev", is
        // unsupported even if the audited value is the same. Compared as strings, so "1.04" and
        // "1.4" differ.
        return runningRange is not null
            && auditedRange is not null
            && string.Equals(runningRange, auditedRange, StringComparison.Ordinal);
    }

    private static string? MajorMinor(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return null;
        }

        Match match = MajorMinorPattern.Match(version);
        return match.Success ? $"{match.Groups[1].Value}.{match.Groups[2].Value}" : null;
    }

    // ---- YAML navigation -----------------------------------------------------------------

    private static YamlMappingNode? TryParseRoot(string? rawText)
    {
        if (string.IsNullOrWhiteSpace(rawText))
        {
            return null;
        }

        // Any parse error gives null, so ReadState reports an all-unset state and
        // ApplyStructuredEdits, not this method, decides what happens to malformed YAML.
        try
        {
            var stream = new YamlStream();
            using var reader = new StringReader(rawText);
            stream.Load(reader);
            // Only the first document is used, and only if its root is a mapping. A config whose
            // root is a scalar or a sequence is treated as empty.
            return stream.Documents.Count > 0 && stream.Documents[0].RootNode is YamlMappingNode m
                ? m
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
        foreach (string segment in segments)
        {
            // Stops at the first segment that is not a mapping, so "provider_routing.sort" gives
            // null when provider_routing is a scalar.
            if (current is not YamlMappingNode map)
            {
                return null;
            }

            current = Child(map, segment);
            if (current is null)
            {
                return null;
            }
        }

        return current;
    }

    private static YamlNode? Child(YamlMappingNode map, string key)
    {
        foreach ((YamlNode childKey, YamlNode childValue) in map.Children)
        {
            // Key matching is ordinal and case-sensitive, unlike the OpenRouter name check, and
            // the first matching key wins.
            if (childKey is YamlScalarNode s && string.Equals(s.Value, key, StringComparison.Ordinal))
            {
                return childValue;
            }
        }

        return null;
    }

    private static string? Scalar(YamlMappingNode map, string key) =>
        Child(map, key) is YamlScalarNode s ? s.Value : null;

    private static string? ReadString(YamlNode? node) =>
        node is YamlScalarNode { Value.Length: > 0 } s ? s.Value : null;

    private static IReadOnlyList<string>? ReadStringSequence(YamlNode? node)
    {
        if (node is not YamlSequenceNode seq)
        {
            return null;
        }

        var values = new List<string>();
        foreach (YamlNode item in seq.Children)
        {
            // Empty and non-scalar items are dropped, so the returned list can be shorter than the
            // YAML sequence. An empty sequence gives an empty list, not null.
            if (item is YamlScalarNode { Value.Length: > 0 } s)
            {
                values.Add(s.Value);
            }
        }

        return values;
    }

    private static bool? ReadBool(YamlNode? node)
    {
        if (node is not YamlScalarNode scalar)
        {
            return null;
        }

        // Only "true" or "false" in any case is read as a bool; other YAML boolean spellings such
        // as "yes" read as unset.
        return scalar.Value switch
        {
            var v when string.Equals(v, "true", StringComparison.OrdinalIgnoreCase) => true,
            var v when string.Equals(v, "false", StringComparison.OrdinalIgnoreCase) => false,
            _ => null,
        };
    }

    /// <summary>Minimal YAML→JSON for capturing an existing value as prior data.</summary>
    private static JsonNode? YamlToJson(YamlNode? node) => node switch
    {
        null => null,
        YamlScalarNode scalar => ScalarToJson(scalar),
        YamlSequenceNode seq => seq.Children.Aggregate(new JsonArray(), (array, item) =>
        {
            // Each nested item is converted recursively, so a prior nested sequence or mapping
            // keeps its structure for the revert.
            array.Add(YamlToJson(item));
            return array;
        }),
        YamlMappingNode map => map.Children.Aggregate(new JsonObject(), (obj, pair) =>
        {
            // Mapping entries whose keys are not scalars are dropped from the captured prior
            // value.
            if (pair.Key is YamlScalarNode keyScalar && keyScalar.Value is { } keyText)
            {
                obj[keyText] = YamlToJson(pair.Value);
            }

            return obj;
        }),
        _ => null,
    };

    private static JsonNode? ScalarToJson(YamlScalarNode scalar)
    {
        string text = scalar.Value ?? string.Empty;
        // Quoted scalars stay strings, so a quoted "true" or "42" comes back as the same text on
        // revert and is not turned into a bool or number.
        if (scalar.Style is ScalarStyle.SingleQuoted or ScalarStyle.DoubleQuoted)
        {
            return JsonValue.Create(text);
        }

        if (string.Equals(text, "true", StringComparison.OrdinalIgnoreCase))
        {
            return JsonValue.Create(true);
        }

        if (string.Equals(text, "false", StringComparison.OrdinalIgnoreCase))
        {
            return JsonValue.Create(false);
        }

        // Integers are tried before doubles, so "3" is kept as a long 3 and not as 3.0.
        // InvariantCulture keeps "1.5" parsing the same under every locale.
        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long asInt))
        {
            return JsonValue.Create(asInt);
        }

        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double asDouble))
        {
            return JsonValue.Create(asDouble);
        }

        return JsonValue.Create(text);
    }
}

/// <summary>
/// Unset fields are null, and that is also what an unreadable config yields, so null means "not
/// present" and not "empty".
/// </summary>
public sealed record HermesProviderRoutingState
{
    public required bool ConfigExists { get; init; }

    /// <summary>Whether OpenRouter looks configured (a provider entry or an openrouter.ai base URL).</summary>
    public required bool OpenRouterConfigured { get; init; }

    public string? Sort { get; init; }
    public IReadOnlyList<string>? Order { get; init; }
    public IReadOnlyList<string>? Only { get; init; }
    public IReadOnlyList<string>? Ignore { get; init; }
    public bool? RequireParameters { get; init; }
    public string? DataCollection { get; init; }
}

public sealed record HermesProviderRoutingPlan
{
    /// <summary>
    /// When false, every other field is ignored and applying only reverts previously owned keys.
    /// </summary>
    public required bool Enabled { get; init; }

    /// <summary>OpenRouter sort: price / throughput / latency. Null leaves it untouched.</summary>
    public string? Sort { get; init; }

    /// <summary>Explicit sub-provider priority. Null leaves it untouched.</summary>
    public IReadOnlyList<string>? Order { get; init; }

    /// <summary>Allow-only sub-provider list. Null leaves it untouched.</summary>
    public IReadOnlyList<string>? Only { get; init; }

    /// <summary>Sub-provider denylist. Null leaves it untouched.</summary>
    public IReadOnlyList<string>? Ignore { get; init; }

    /// <summary>
    /// Route only to providers supporting every request parameter. Null leaves it untouched;
    /// true and false both serialize, so this can be turned on as well as off.
    /// </summary>
    public bool? RequireParameters { get; init; }

    /// <summary>Data-collection filter: allow / deny. Null leaves it untouched.</summary>
    public string? DataCollection { get; init; }
}

public enum HermesProviderRoutingOutcome
{
    /// <summary>Settings were written by this Apply.</summary>
    Written,

    /// <summary>No routing values were written.</summary>
    NoChange,

    /// <summary>Previously-written routing keys were removed by Revert.</summary>
    Reverted,

    /// <summary>Planning validation rejected the settings; nothing was written.</summary>
    ValidationFailed,

    /// <summary>No OpenRouter provider is configured, so provider routing was not written.</summary>
    OpenRouterNotConfigured,

    /// <summary>The running Hermes version could not be determined; nothing was written.</summary>
    VersionUndetected,

    /// <summary>The running Hermes version is outside the audited range; nothing was written.</summary>
    VersionUnsupported,

    /// <summary>The config did not save (validation/write failure); see Message.</summary>
    WriteFailed,
}

public sealed record HermesProviderRoutingApplyResult
{
    public required HermesProviderRoutingOutcome Outcome { get; init; }
    public string? Message { get; init; }

    /// <summary>Planning-validation errors. Empty unless Outcome is ValidationFailed.</summary>
    public IReadOnlyList<string> ValidationErrors { get; init; } = [];

    /// <summary>The keys this module now owns in <c>config.yaml</c>.</summary>
    public IReadOnlyList<HermesFailoverOwnedKey> OwnedKeys { get; init; } = [];

    /// <summary>The snapshot the new config was committed as.</summary>
    public string? SnapshotId { get; init; }

    /// <summary>Detected Hermes version, when one was read.</summary>
    public string? DetectedVersion { get; init; }

    /// <summary>True when a real write happened and the running Gateway must be restarted.</summary>
    public bool RestartRequired { get; init; }

    public IReadOnlyList<string> Warnings { get; init; } = [];
}
