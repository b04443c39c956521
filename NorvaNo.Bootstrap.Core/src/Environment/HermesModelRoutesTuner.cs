using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using NorvaNo.Bootstrap.Core.Tuning;
using YamlDotNet.RepresentationModel;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Owns Hermes-side model routing under <see cref="RootKey"/>.
///
/// Version-pinned to Hermes <see cref="ExpectedVersion"/>. Any other <em>major.minor</em> marks
/// the tuning unsupported and is never written, because this surface drifts release to release.
/// </summary>
public sealed class HermesModelRoutesTuner(IAgentVersionProvider versionProvider)
{
    /// <summary>Hermes' custom-model routing map - model id to <c>{ model, provider }</c>.</summary>
    public const string RootKey = "platforms.api_server.extra.model_routes";

    private readonly IAgentVersionProvider _versionProvider = versionProvider ?? throw new ArgumentNullException(nameof(versionProvider));

    /// <summary>The pinned Hermes <c>major.minor</c>, read from the catalog rather than restated.</summary>
    public static string ExpectedVersion => TuningCatalog.AuditedVersion(TuningAgent.Hermes);

    /// <summary>Read the model block and the current routing map out of the on-disk Hermes config.</summary>
    public HermesModelRoutesState ReadState()
    {
        var read = HermesConfigManager.Read();
        var document = TryParseRoot(read.RawText);
        if (document is null)
            return new HermesModelRoutesState { ConfigExists = read.ConfigExists };

        var routes = Resolve(document, RootKey.Split('.'));
        var routesJson = YamlToJson(routes);

        return new HermesModelRoutesState
        {
            ConfigExists = read.ConfigExists,
            MainProviderId = ReadString(Resolve(document, ["model", "provider"])),
            MainModel = ReadString(Resolve(document, ["model", "default"])),
            CurrentRoutes = routesJson,
            CurrentRouteCount = routes is YamlMappingNode map ? map.Children.Count : 0
        };
    }

    /// <summary>
    /// Routes for the currently selected main model, pinned to its provider.
    /// <paramref name="mainProviderId"/> is the provider Hermes' <c>model.provider</c> key names.
    ///
    /// A route only exists for a credential that was actually found: a connection that is not
    /// <see cref="ProviderAvailability.Connected"/> resolved no key, so it is never emitted.
    /// </summary>
    public static IReadOnlyList<HermesModelRoute> BuildRoutes(ProviderInventory inventory, string? mainProviderId)
    {
        ArgumentNullException.ThrowIfNull(inventory);
        if (string.IsNullOrWhiteSpace(mainProviderId))
            return [];

        var provider = inventory.Providers.FirstOrDefault(p => string.Equals(p.ProviderId, mainProviderId, StringComparison.Ordinal));
        // Only an available API-key connection yields routes; any other auth kind or a missing
        // provider returns an empty list, which later reads as no desired map.
        if (provider is null || provider.Availability != ProviderAvailability.Connected || provider.AuthKind != ProviderAuthKind.ApiKey)
            return [];

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var routes = new List<HermesModelRoute>();

        foreach (var model in inventory.Models)
        {
            if (!string.Equals(model.ProviderId, mainProviderId, StringComparison.Ordinal))
                continue;
            if (string.IsNullOrWhiteSpace(model.ModelId))
                continue;

            // A repeated id is one route, not two: the first pinning is the one Hermes sees.
            if (!seen.Add(model.ModelId))
                continue;

            routes.Add(new HermesModelRoute
            {
                Alias = model.ModelId,
                Model = model.ModelId,
                Provider = mainProviderId,
                BaseUrl = string.IsNullOrWhiteSpace(provider.Endpoint) ? null : provider.Endpoint,
            });
        }

        // Ordinal sort by alias keeps the generated map in a stable order, so repeated runs over
        // the same inventory produce the same JSON and hit the NoChange path.
        routes.Sort((a, b) => StringComparer.Ordinal.Compare(a.Alias, b.Alias));
        return routes;
    }

    /// <summary>
    /// Validate routes before anything is written. All three fields are required and an alias
    /// may not repeat - the on-disk form the agent reads is a mapping, so a repeated key would
    /// silently keep only the last entry.
    /// </summary>
    public IReadOnlyList<string> Validate(IReadOnlyList<HermesModelRoute> routes)
    {
        ArgumentNullException.ThrowIfNull(routes);

        var errors = new List<string>();
        var aliases = new HashSet<string>(StringComparer.Ordinal);

        foreach (var route in routes)
        {
            if (string.IsNullOrWhiteSpace(route.Alias) ||
                string.IsNullOrWhiteSpace(route.Model) || string.IsNullOrWhiteSpace(route.Provider))
            {
                errors.Add("A route is missing its alias, model, or provider.");
                continue;
            }

            // Checked after the required-field test, so a route with a blank alias is reported
            // once as incomplete and never as a duplicate.
            if (!aliases.Add(route.Alias))
                errors.Add($"Route alias '{route.Alias}' is listed more than once.");
        }

        return errors;
    }

    /// <summary>
    /// Detect the running Hermes version, gate it against the expected one, snapshot-then-write
    /// <c>model_routes</c> through <see cref="HermesConfigManager"/>, and record the change in a
    /// ledger entry.
    ///
    /// <para><paramref name="currentLedger"/> is the output of a prior Apply, threaded back in by
    /// the caller. Empty means this surface holds nothing the ledger owns; the first write then
    /// captures the map that was already on disk as the prior value <see cref="Revert"/> puts back.</para>
    /// </summary>
    public async Task<HermesModelRoutesApplyResult> ApplyAsync(
        ProviderInventory inventory, IReadOnlyList<HermesFailoverOwnedKey> currentLedger,
        string? gatewayUrl, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(inventory);
        currentLedger ??= [];

        var state = ReadState();
        var routes = BuildRoutes(inventory, state.MainProviderId);

        var errors = Validate(routes);
        if (errors.Count > 0)
            return new HermesModelRoutesApplyResult
            {
                Outcome = HermesModelRoutesOutcome.ValidationFailed,
                Message = "The generated model routes did not validate.",
                ValidationErrors = errors,
                OwnedKeys = currentLedger
            };

        // The on-disk form is a mapping keyed by alias; an empty one is no routing map at all.
        var desired = routes.Count > 0 ? BuildRoutesJson(routes) : null;
        var wants = desired is not null;

        // A fresh read with no map gives null, and an empty route list also gives null, so both
        // sides compare equal and nothing is written.
        if (JsonNode.DeepEquals(desired, state.CurrentRoutes))
            return new HermesModelRoutesApplyResult { Outcome = HermesModelRoutesOutcome.NoChange, RouteCount = routes.Count, OwnedKeys = currentLedger };

        // Nothing to write and nothing already owned: the nothing-to-revert answer. A map already
        // owned still goes through below, so removing the last alias restores what was captured.
        if (!wants && currentLedger.Count == 0)
            return new HermesModelRoutesApplyResult { Outcome = HermesModelRoutesOutcome.NoChange, RouteCount = 0, OwnedKeys = currentLedger };

        // Only a write of new routes is gated on the running version.
        string? version = null;
        // Restoring a prior is not version-gated, so an owned map can still be put back after
        // Hermes moves to an unsupported release.
        if (wants)
        {
            version = await _versionProvider.GetRunningVersionAsync(TuningAgent.Hermes, ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(version))
            {
                return new HermesModelRoutesApplyResult
                {
                    Outcome = HermesModelRoutesOutcome.VersionUndetected,
                    DetectedVersion = version,
                    Message = $"Could not detect the running Hermes version, so model routes were not written. This targets Hermes {ExpectedVersion}.",
                    OwnedKeys = currentLedger
                };
            }

            if (!VersionSupported(version, ExpectedVersion))
            {
                return new HermesModelRoutesApplyResult
                {
                    Outcome = HermesModelRoutesOutcome.VersionUnsupported,
                    DetectedVersion = version,
                    Message = $"Model routes target Hermes {ExpectedVersion}, but {version} is running. Nothing was written.",
                    OwnedKeys = currentLedger
                };
            }
        }

        // Capture the host's own map exactly once: an owned entry keeps the prior it already
        // recorded, otherwise the map currently on disk is the prior.
        var owned = currentLedger.FirstOrDefault(k => string.Equals(k.Path, RootKey, StringComparison.Ordinal));
        // On the first write the prior is whatever map was on disk, possibly null; later applies
        // keep that first capture so Revert never restores a map this tuner wrote itself.
        var prior = owned is not null ? owned.PriorValue : state.CurrentRoutes;

        var edits = new List<HermesStructuredEdit>();
        var ledger = new List<HermesFailoverOwnedKey>();

        // Only this branch records ownership; the else branch returns an empty ledger, so after a
        // restore the key is no longer treated as owned.
        if (wants)
        {
            // Hermes reads custom-model routing from platforms.api_server.extra.model_routes.
            edits.Add(new(RootKey, HermesEditKind.UpsertBlock, desired));

            // The captured prior is what Revert puts back; no prior means the key goes.
            ledger.Add(new() { Path = RootKey, Kind = HermesEditKind.UpsertBlock, PriorValue = prior });
        }
        else
        {
            // No routes left but a map already owned: put back exactly what was captured and
            // report it as reverted.
            edits.Add(prior is null
                ? new(RootKey, HermesEditKind.RemoveKey)
                : new(RootKey, HermesEditKind.UpsertBlock, prior));
        }

        var result = HermesConfigManager.ApplyStructuredEdits(edits, gatewayUrl);
        // On failure the incoming ledger is returned unchanged, so a later Revert still restores
        // the original prior rather than losing it.
        if (WriteFailure(result) is { } failure)
            return failure with { OwnedKeys = currentLedger };

        return new HermesModelRoutesApplyResult
        {
            Outcome = wants ? HermesModelRoutesOutcome.Applied : HermesModelRoutesOutcome.Reverted,
            SnapshotId = result.SnapshotId,
            DetectedVersion = version,
            RestartRequired = true,
            RouteCount = routes.Count,
            Warnings = result.Warnings,
            OwnedKeys = ledger
        };
    }

    /// <summary>
    /// Put back exactly what was captured - the ledger-owned map, deleting the routing map the
    /// apply wrote. With an empty ledger this touches nothing at all: the bytes are not this
    /// tuner's, and deleting them would destroy the user's own routing config.
    /// </summary>
    public HermesModelRoutesApplyResult Revert(IReadOnlyList<HermesFailoverOwnedKey> ledger, string? gatewayUrl)
    {
        ledger ??= [];

        if (ledger.Count == 0)
            return new HermesModelRoutesApplyResult
            {
                Outcome = HermesModelRoutesOutcome.NoChange,
                OwnedKeys = []
            };

        // Each owned key becomes one edit; a null prior removes the key, otherwise the captured
        // value is written back with its recorded edit kind.
        var edits = ledger.Select(RevertEdit).ToList();
        var result = HermesConfigManager.ApplyStructuredEdits(edits, gatewayUrl);
        if (WriteFailure(result) is { } failure)
            return failure with { OwnedKeys = ledger };

        return new HermesModelRoutesApplyResult
        {
            Outcome = HermesModelRoutesOutcome.Reverted,
            SnapshotId = result.SnapshotId,
            RestartRequired = true,
            Warnings = result.Warnings,
            OwnedKeys = []
        };
    }

    /// <summary>The on-disk shape Hermes reads: a mapping of alias → { model, provider (, base_url) }.</summary>
    private static JsonObject BuildRoutesJson(IReadOnlyList<HermesModelRoute> routes)
    {
        var result = new JsonObject();
        foreach (var route in routes)
        {
            var entry = new JsonObject
            {
                ["model"] = JsonValue.Create(route.Model),
                ["provider"] = JsonValue.Create(route.Provider)
            };

            if (!string.IsNullOrWhiteSpace(route.BaseUrl))
                entry["base_url"] = JsonValue.Create(route.BaseUrl);

            // Aliases were validated as unique, so no entry here overwrites another.
            result[route.Alias] = entry;
        }

        return result;
    }

    /// <summary>
    /// One replay edit, inverting what <see cref="ApplyAsync"/> captured: a captured prior is
    /// put back whole, and no prior means the key did not exist - so it goes.
    /// </summary>
    private static HermesStructuredEdit RevertEdit(HermesFailoverOwnedKey owned) =>
        owned.PriorValue is null
            ? new(owned.Path, HermesEditKind.RemoveKey)
            : new(owned.Path, owned.Kind, owned.PriorValue);

    /// <summary>A write that failed, as a <see cref="HermesModelRoutesOutcome.WriteFailed"/> result; <c>null</c> when it went through.</summary>
    private static HermesModelRoutesApplyResult? WriteFailure(HermesSaveResult result)
    {
        if (result.ParseFailed)
            return new() { Outcome = HermesModelRoutesOutcome.WriteFailed, Message = "The resulting config.yaml was not valid YAML; nothing was changed." };

        // A save that did not happen but reports no error is treated as success, so only an
        // explicit error or a parse failure becomes WriteFailed.
        if (!result.Saved && result.Error is not null)
            return new() { Outcome = HermesModelRoutesOutcome.WriteFailed, Message = result.Error };

        return null;
    }

    /// <summary>Same <c>major.minor</c> only; a patch difference is accepted, anything else is not.</summary>
    public static bool VersionSupported(string? running, string audited)
    {
        var left = MajorMinor(running);
        var right = MajorMinor(audited);
        // Either side without a digits-dot-digits part is unsupported; for example "1.4.7" and
        // "1.4" both reduce to "1.4" and match, while "1.5.0" does not.
        return left is not null && right is not null && string.Equals(left, right, StringComparison.Ordinal);
    }

    private static string? MajorMinor(string? version)
    {
        if (string.IsNullOrWhiteSpace(version)) return null;
        var match = MajorMinorPattern.Match(version);
        return match.Success ? $"{match.Groups[1].Value}.{match.Groups[2].Value}" : null;
    }

    /// <summary>
    /// Unanchored, so the first number pair anywhere in the string is taken; "v2.3-rc1" reduces to
    /// "2.3".
    /// </summary>
    private static readonly Regex MajorMinorPattern = new(@"(\d+)\.(\d+)", RegexOptions.Compiled);

    private static YamlMappingNode? TryParseRoot(string? rawText)
    {
        if (string.IsNullOrWhiteSpace(rawText))
            return null;
        try
        {
            var stream = new YamlStream();
            using var reader = new StringReader(rawText);
            stream.Load(reader);
            // A config whose root is a sequence or scalar reads as null, the same as an empty or
            // malformed file.
            return stream.Documents.Count > 0 ? stream.Documents[0].RootNode as YamlMappingNode : null;
        }
        catch
        {
            // Any parse error reads as no config, so ReadState reports no routes and no provider
            // instead of throwing.
            return null;
        }
    }

    private static YamlNode? Resolve(YamlMappingNode root, IReadOnlyList<string> segments)
    {
        YamlNode? current = root;
        foreach (var segment in segments)
        {
            if (current is not YamlMappingNode map)
                return null;
            current = Child(map, segment);
            if (current is null)
                return null;
        }

        return current;
    }

    private static YamlNode? Child(YamlMappingNode map, string key)
    {
        foreach (var pair in map.Children)
        {
            // Only scalar keys match, compared ordinally; the first matching key wins if the
            // mapping repeats it.
            if (pair.Key is YamlScalarNode scalar && string.Equals(scalar.Value, key, StringComparison.Ordinal))
                return pair.Value;
        }

        return null;
    }

    private static string? ReadString(YamlNode? node) =>
        node is YamlScalarNode scalar && scalar.Value is { Length: > 0 } value ? value : null;

    /// <summary>Convert a YAML node into JSON so it can be compared structurally.</summary>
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
                var arr = new JsonArray();
                foreach (var item in seq.Children)
                    arr.Add(YamlToJson(item));
                return arr;
            }
            case YamlMappingNode map:
            {
                var obj = new JsonObject();
                foreach (var pair in map.Children)
                {
                    // Non-scalar keys are dropped, and a repeated key keeps the last value, so the
                    // JSON can have fewer entries than CurrentRouteCount.
                    if (pair.Key is YamlScalarNode key && key.Value is { } name)
                        obj[name] = YamlToJson(pair.Value);
                }

                return obj;
            }
            default:
                return null;
        }
    }

    private static JsonNode? ScalarToJson(YamlScalarNode scalar)
    {
        // Unquoted scalars are typed the way YAML would read them, so a number or boolean on disk
        // compares equal to the same JSON value rather than to its text.
        var raw = scalar.Value ?? string.Empty;

        // Quoted scalars stay strings ("true" in YAML is a string).
        if (scalar.Style is YamlDotNet.Core.ScalarStyle.SingleQuoted or YamlDotNet.Core.ScalarStyle.DoubleQuoted)
            return JsonValue.Create(raw);

        if (string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase)) return JsonValue.Create(true);
        if (string.Equals(raw, "false", StringComparison.OrdinalIgnoreCase)) return JsonValue.Create(false);
        // Integers are tried before doubles so "42" becomes a long and matches an integer value;
        // "4.2" falls through to double.
        if (long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer)) return JsonValue.Create(integer);
        if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var real)) return JsonValue.Create(real);
        return JsonValue.Create(raw);
    }
}
