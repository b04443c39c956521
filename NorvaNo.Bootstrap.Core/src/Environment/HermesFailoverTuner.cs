/*
 * Reads the agent's YAML config to expose its failover settings, checks a requested plan against
 * the providers and auxiliary tasks found there, and writes or undoes that plan as structured
 * edits. ReadState parses the config into a snapshot, and Validate checks a plan against that
 * snapshot. ApplyAsync rereads state, validates, turns the plan into a map from path to edit,
 * gates managed writes on the running version, and returns a ledger holding each written path's
 * prior value. ApplyAsync and Revert both use RevertEdit to turn ledger entries back into edits.
 * Each result's OwnedKeys is the ledger that the next ApplyAsync or Revert call expects to be
 * passed back.
 */
using System.IO;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using NorvaNo.Bootstrap.Core.Tuning;
using YamlDotNet.RepresentationModel;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Owns the Hermes failover fields NorvaNo may manage: the global fallback chain, the
/// per-auxiliary-task chains, the API retry count, and per-provider credential-pool strategies.
///
/// Writes go through <see cref="HermesConfigManager.ApplyStructuredEdits"/> as structured edits.
///
/// Managed keys are only written when the running Hermes version matches
/// <see cref="TuningCatalog.AuditedVersion"/>. Provider tables are read for validation only.
///
/// A ledger records, for every key NorvaNo placed, the value it had before. Apply restores
/// keys that are no longer wanted, and Revert restores every key in the ledger.
/// </summary>
public sealed class HermesFailoverTuner
{
    /// <summary>
    /// A top-level key, resolved as a single segment, unlike the dotted paths that are split on '.'
    /// before they are resolved.
    /// </summary>
    public const string MainChainKey = "fallback_providers";
    /// <summary>
    /// Split into two segments, agent and then api_max_retries, when read, and used whole as the
    /// edit path and the ledger path.
    /// </summary>
    public const string ApiMaxRetriesKey = "agent.api_max_retries";
    /// <summary>
    /// A mapping whose child keys are provider ids; its edit paths take the form prefix.provider,
    /// and RequiresRestart exempts only these paths from a restart.
    /// </summary>
    public const string CredentialPoolPrefix = "credential_pool_strategies";
    /// <summary>
    /// Matched ignoring case by IsMain; a plan may use it only as the final entry of an auxiliary
    /// chain.
    /// </summary>
    public const string MainProviderToken = "main";
    /// <summary>
    /// Matched ignoring case by IsCustom; such an entry skips the known-provider check but must
    /// carry BaseUrl and KeyEnv.
    /// </summary>
    public const string CustomProviderToken = "custom";

    /// <summary>
    /// Compared ordinally, so strategy names are case-sensitive, while Validate compares provider
    /// ids ignoring case.
    /// </summary>
    public static readonly IReadOnlySet<string> ValidStrategies =
        new HashSet<string>(StringComparer.Ordinal) { "fill_first", "round_robin", "least_used", "random" };

    /// <summary>
    /// Takes the first digits.digits pair anywhere in the string, so '1.4.2' and 'v1.4-beta' both
    /// give '1.4'.
    /// </summary>
    private static readonly Regex MajorMinorPattern = new(@"(\d+)\.(\d+)", RegexOptions.Compiled);

    private readonly IAgentVersionProvider _versionProvider;

    public HermesFailoverTuner(IAgentVersionProvider versionProvider)
    {
        _versionProvider = versionProvider ?? throw new ArgumentNullException(nameof(versionProvider));
    }

    /// <summary>
    /// Looked up on each access; it serves as the version gate in ApplyAsync and appears in its
    /// messages.
    /// </summary>
    public static string ExpectedVersion => TuningCatalog.AuditedVersion(TuningAgent.Hermes);

    // -- Reading -------------------------------------------------------------

    public HermesFailoverState ReadState()
    {
        // ConfigExists is carried apart from the text, so a missing file and an empty or
        // unparsable one both lead to the empty state below and differ only in that flag.
        HermesConfigReadResult read = HermesConfigManager.Read();
        YamlMappingNode? root = TryParseRoot(read.RawText);
        if (root is null)
        {
            // ApiMaxRetries, MainChain and LegacyFallbackModel are left unset here; the
            // collections are empty so that Validate can enumerate them.
            return new HermesFailoverState
            {
                Providers = Array.Empty<HermesProviderInfo>(),
                AuxiliaryTasksWithModel = Array.Empty<string>(),
                AuxChains = new Dictionary<string, IReadOnlyList<HermesFallbackEntry>>(StringComparer.Ordinal),
                CredentialPoolStrategies = new Dictionary<string, string>(StringComparer.Ordinal),
                ConfigExists = read.ConfigExists
            };
        }

        IReadOnlyList<HermesProviderInfo> providers = ReadProviders(root);
        // One pass over the auxiliary mapping returns the tasks with an explicit model and,
        // through the out parameter, every task's existing fallback_chain, including tasks that
        // have no model.
        IReadOnlyList<string> aux = ReadAuxiliaryTasksWithModel(root, out IReadOnlyDictionary<string, IReadOnlyList<HermesFallbackEntry>> auxChains);

        // ApiMaxRetries is null when the key is absent or not an int; fallback_model is read as a
        // single entry, apart from the fallback_providers list, and this class never writes it.
        return new HermesFailoverState
        {
            Providers = providers,
            AuxiliaryTasksWithModel = aux,
            ApiMaxRetries = ReadInt(Resolve(root, ApiMaxRetriesKey.Split('.'))),
            MainChain = ReadChain(Resolve(root, [MainChainKey])),
            LegacyFallbackModel = ReadEntry(Resolve(root, ["fallback_model"])),
            AuxChains = auxChains,
            CredentialPoolStrategies = ReadCredentialStrategies(root),
            ConfigExists = read.ConfigExists
        };
    }

    // -- Validation ----------------------------------------------------------

    public IReadOnlyList<string> Validate(HermesFailoverPlan plan, HermesFailoverState state)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(state);

        var errors = new List<string>();
        // A disabled plan always validates, and BuildDesiredValues then yields no edits, so
        // ApplyAsync only reverts paths already in the ledger.
        if (!plan.Enabled)
        {
            return errors;
        }

        // Ids from both providers and custom_providers, compared ignoring case, so duplicates and
        // case variants collapse into one entry.
        var known = new HashSet<string>(state.Providers.Select(p => p.Id), StringComparer.OrdinalIgnoreCase);

        // Null leaves retries unmanaged, and 0 is accepted.
        if (plan.ApiMaxRetries is { } retries && retries < 0)
        {
            errors.Add("Max retries must be 0 or greater.");
        }

        for (int i = 0; i < plan.MainChain.Count; i++)
        {
            // Main-chain entries may never be 'main', so isLastEntry plays no part here and is
            // passed as false.
            ValidateEntry(plan.MainChain[i], $"Main fallback entry #{i + 1}", known, allowMain: false, isLastEntry: false, errors);
        }

        foreach ((string task, IReadOnlyList<HermesFallbackEntry> chain) in plan.AuxChains)
        {
            // An empty chain is neither validated nor written; if its path is in the ledger,
            // ApplyAsync reverts it.
            if (chain.Count == 0)
            {
                continue;
            }

            // Reported, but the entries are still checked, so one task can add several messages.
            if (!state.AuxiliaryTasksWithModel.Contains(task, StringComparer.OrdinalIgnoreCase))
            {
                errors.Add($"Auxiliary task '{task}' has no explicit model, so a task-specific fallback chain would not apply. Give the task a model first, or drop its chain.");
            }

            for (int i = 0; i < chain.Count; i++)
            {
                // 'main' passes only at index Count - 1; in a three-entry chain it is accepted
                // only at i == 2.
                ValidateEntry(
                    chain[i],
                    $"'{task}' fallback entry #{i + 1}",
                    known,
                    allowMain: true,
                    isLastEntry: i == chain.Count - 1,
                    errors);
            }
        }

        foreach ((string provider, string strategy) in plan.CredentialPoolStrategies)
        {
            // A blank strategy means unmanaged, and BuildDesiredValues skips it the same way.
            if (string.IsNullOrWhiteSpace(strategy))
            {
                continue;
            }

            // Both checks run, so an unknown provider with a bad strategy yields two messages.
            if (!known.Contains(provider))
            {
                errors.Add($"Credential-pool provider '{provider}' is not configured in this Hermes config.");
            }

            if (!ValidStrategies.Contains(strategy))
            {
                errors.Add($"Credential-pool strategy '{strategy}' is not one of {string.Join(", ", ValidStrategies)}.");
            }
        }

        return errors;
    }

    /// <summary>
    /// Appends messages for one entry; a blank provider or any 'main' entry ends the checks early,
    /// so those entries never also report model or custom-provider problems.
    /// </summary>
    private static void ValidateEntry(
        HermesFallbackEntry entry, string where, HashSet<string> known, bool allowMain, bool isLastEntry, List<string> errors)
    {
        if (string.IsNullOrWhiteSpace(entry.Provider))
        {
            errors.Add($"{where}: a provider is required.");
            return;
        }

        if (IsMain(entry.Provider))
        {
            if (!allowMain)
            {
                errors.Add($"{where}: 'main' is not valid here - the main-model chain's primary already IS the main model. 'main' is only a terminal value for auxiliary-task chains.");
            }
            else if (!isLastEntry)
            {
                errors.Add($"{where}: 'main' can only be the last entry in a chain.");
            }

            return;
        }

        // Only main-chain entries need a model; auxiliary entries may omit it.
        if (!allowMain && string.IsNullOrWhiteSpace(entry.Model))
        {
            errors.Add($"{where}: a model is required.");
        }

        // Custom entries are not looked up in known, so they need not appear in custom_providers;
        // they must carry their own endpoint and key variable name.
        if (IsCustom(entry.Provider))
        {
            if (string.IsNullOrWhiteSpace(entry.BaseUrl))
            {
                errors.Add($"{where}: a custom provider needs a base URL.");
            }

            if (string.IsNullOrWhiteSpace(entry.KeyEnv))
            {
                errors.Add($"{where}: a custom provider needs the name of the env var holding its API key.");
            }
        }
        else if (!known.Contains(entry.Provider))
        {
            errors.Add($"{where}: unknown provider '{entry.Provider}'. Add it under providers or custom_providers in the Hermes config first.");
        }
    }

    // -- Apply ---------------------------------------------------------------

    public async Task<HermesFailoverApplyResult> ApplyAsync(
        HermesFailoverPlan plan,
        IReadOnlyList<HermesFailoverOwnedKey> currentLedger,
        string gatewayUrl,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // A null ledger counts as owning nothing, so every desired path takes its prior value from
        // disk.
        currentLedger ??= Array.Empty<HermesFailoverOwnedKey>();

        // State is reread here, so validation runs against the current config, not against any
        // state the caller read earlier.
        HermesFailoverState state = ReadState();
        IReadOnlyList<string> errors = Validate(plan, state);
        if (errors.Count > 0)
        {
            // Every failure result returns the incoming ledger unchanged, so the caller keeps its
            // ownership records.
            return new HermesFailoverApplyResult
            {
                Outcome = HermesFailoverOutcome.ValidationFailed,
                Message = "The failover settings did not validate.",
                ValidationErrors = errors,
                OwnedKeys = currentLedger
            };
        }

        Dictionary<string, DesiredEdit> desired = BuildDesiredValues(plan);
        // Only managed writes are version-gated; reverts alone go ahead whatever version is
        // running.
        bool anyManagedWrite = desired.Count > 0;

        // Queried even when nothing will be written, so the detected version can be reported in
        // each later result.
        string? runningVersion = await _versionProvider.GetRunningVersionAsync(TuningAgent.Hermes, ct).ConfigureAwait(false);

        if (anyManagedWrite)
        {
            if (string.IsNullOrWhiteSpace(runningVersion))
            {
                return new HermesFailoverApplyResult
                {
                    Outcome = HermesFailoverOutcome.VersionUndetected,
                    DetectedVersion = runningVersion,
                    Message = $"Could not detect the running Hermes version, so failover config was not written. These settings target Hermes {ExpectedVersion}.",
                    OwnedKeys = currentLedger
                };
            }

            // Compares Major.Minor only; running '1.4.7' against an audited '1.4.0' passes, while
            // '1.5.0' fails.
            if (!VersionSupported(runningVersion, ExpectedVersion))
            {
                return new HermesFailoverApplyResult
                {
                    Outcome = HermesFailoverOutcome.VersionUnsupported,
                    DetectedVersion = runningVersion,
                    Message = $"These failover settings target Hermes {ExpectedVersion}, but {runningVersion} is " +
                              "running. Nothing was written.",
                    OwnedKeys = currentLedger
                };
            }
        }

        // Parsed only to capture prior values for paths not yet in the ledger; it is null when the
        // config is missing or unparsable, and those priors are then recorded as null, so a later
        // revert removes the key.
        YamlMappingNode? diskRoot = TryParseRoot(HermesConfigManager.Read().RawText);
        // A path already in the ledger keeps its recorded prior value rather than re-reading disk,
        // because disk now holds NorvaNo's own earlier write; re-reading would lose the user's
        // original value and make Revert restore NorvaNo's value.
        Dictionary<string, HermesFailoverOwnedKey> previouslyOwned =
            currentLedger.ToDictionary(k => k.Path, StringComparer.Ordinal);

        var edits = new List<HermesStructuredEdit>();
        var newLedger = new List<HermesFailoverOwnedKey>();

        // Each desired path is written and recorded with its edit kind, so reverting a key that
        // had a prior value reuses that kind.
        foreach ((string path, DesiredEdit want) in desired)
        {
            JsonNode? priorValue;
            if (previouslyOwned.TryGetValue(path, out HermesFailoverOwnedKey? owned))
            {
                priorValue = owned.PriorValue;
            }
            else
            {
                // A key absent on disk gives null, which later marks it for removal; a path
                // segment containing '.' would be split further here.
                priorValue = diskRoot is null ? null : YamlToJson(Resolve(diskRoot, path.Split('.')));
            }

            edits.Add(new HermesStructuredEdit(path, want.Kind, want.Value));
            newLedger.Add(new HermesFailoverOwnedKey
            {
                Path = path,
                Kind = want.Kind,
                PriorValue = priorValue
            });
        }

        // Previously-owned paths the user has since cleared in the plan revert to their
        // pre-NorvaNo value.
        foreach (HermesFailoverOwnedKey owned in currentLedger)
        {
            // Paths dropped from the plan are reverted and left out of newLedger, so ownership of
            // them ends with this call.
            if (!desired.ContainsKey(owned.Path))
            {
                edits.Add(RevertEdit(owned));
            }
        }

        // Reached only with no desired values and an empty ledger, because every desired path and
        // every dropped ledger path adds an edit; newLedger is empty here.
        if (edits.Count == 0)
        {
            return new HermesFailoverApplyResult
            {
                Outcome = HermesFailoverOutcome.NoChange,
                DetectedVersion = runningVersion,
                OwnedKeys = newLedger
            };
        }

        // Forward writes and reverts go in one call, which returns one SnapshotId for the whole
        // batch.
        HermesSaveResult result = HermesConfigManager.ApplyStructuredEdits(edits, gatewayUrl);
        if (WriteFailure(result) is { } failure)
        {
            // The new ledger is discarded on failure, and the caller keeps the ledger it passed
            // in.
            return failure with { OwnedKeys = currentLedger };
        }

        // Reverted means the plan asked for nothing but owned keys were restored.
        return new HermesFailoverApplyResult
        {
            Outcome = anyManagedWrite ? HermesFailoverOutcome.Applied : HermesFailoverOutcome.Reverted,
            SnapshotId = result.SnapshotId,
            DetectedVersion = runningVersion,
            RestartRequired = RequiresRestart(edits),
            Warnings = result.Warnings,
            OwnedKeys = newLedger
        };
    }

    public HermesFailoverApplyResult Revert(IReadOnlyList<HermesFailoverOwnedKey> ledger, string gatewayUrl)
    {
        // A null ledger is treated like an empty one, and no write is attempted.
        ledger ??= Array.Empty<HermesFailoverOwnedKey>();
        if (ledger.Count == 0)
        {
            return new HermesFailoverApplyResult
            {
                Outcome = HermesFailoverOutcome.NoChange,
                OwnedKeys = Array.Empty<HermesFailoverOwnedKey>()
            };
        }

        // Each ledger entry becomes one edit: a removal when its prior value is null, otherwise a
        // write-back of that value.
        var edits = ledger.Select(RevertEdit).ToList();
        HermesSaveResult result = HermesConfigManager.ApplyStructuredEdits(edits, gatewayUrl);
        if (WriteFailure(result) is { } failure)
        {
            return failure with { OwnedKeys = ledger };
        }

        // The empty ledger returned means nothing is owned any more.
        return new HermesFailoverApplyResult
        {
            Outcome = HermesFailoverOutcome.Reverted,
            SnapshotId = result.SnapshotId,
            RestartRequired = RequiresRestart(edits),
            Warnings = result.Warnings,
            OwnedKeys = Array.Empty<HermesFailoverOwnedKey>()
        };
    }

    /// <summary>
    /// Kind and value for one path; Value is a JSON node because HermesStructuredEdit carries one.
    /// </summary>
    private readonly record struct DesiredEdit(HermesEditKind Kind, JsonNode? Value);

    /// <summary>
    /// Maps dot paths to edits; these paths are the ledger keys, so their spelling must match
    /// earlier ledger entries, or those entries look dropped and get reverted.
    /// </summary>
    private static Dictionary<string, DesiredEdit> BuildDesiredValues(HermesFailoverPlan plan)
    {
        var desired = new Dictionary<string, DesiredEdit>(StringComparer.Ordinal);
        if (!plan.Enabled)
        {
            return desired;
        }

        if (plan.ApiMaxRetries is int retries)
        {
            // Stored as a JSON integer, so retries 3 becomes the scalar 3 at
            // agent.api_max_retries.
            desired[ApiMaxRetriesKey] = new DesiredEdit(HermesEditKind.SetScalar, JsonValue.Create((long)retries));
        }

        if (plan.MainChain.Count > 0)
        {
            // The whole chain is sent as one block value, not entry by entry.
            desired[MainChainKey] = new DesiredEdit(HermesEditKind.UpsertBlock, EntriesToJson(plan.MainChain));
        }

        foreach ((string task, IReadOnlyList<HermesFallbackEntry> chain) in plan.AuxChains)
        {
            if (chain.Count == 0)
            {
                continue;
            }

            // The task name goes into the path as written, so task 'vision' gives
            // auxiliary.vision.fallback_chain.
            desired[$"auxiliary.{task}.fallback_chain"] = new DesiredEdit(HermesEditKind.UpsertBlock, EntriesToJson(chain));
        }

        foreach ((string provider, string strategy) in plan.CredentialPoolStrategies)
        {
            if (string.IsNullOrWhiteSpace(strategy))
            {
                continue;
            }

            // The provider id is used as given in the plan, so its case decides the key written
            // under the prefix.
            desired[$"{CredentialPoolPrefix}.{provider}"] = new DesiredEdit(HermesEditKind.SetScalar, JsonValue.Create(strategy));
        }

        return desired;
    }

    /// <summary>
    /// A null prior value means the key did not exist before NorvaNo, so revert removes it;
    /// otherwise the original value is written back with the same edit kind used to place it.
    /// </summary>
    private static HermesStructuredEdit RevertEdit(HermesFailoverOwnedKey owned)
    {
        return owned.PriorValue is null
            ? new HermesStructuredEdit(owned.Path, HermesEditKind.RemoveKey, null)
            : new HermesStructuredEdit(owned.Path, owned.Kind, owned.PriorValue);
    }

    /// <summary>
    /// provider is always written, and each optional field only when it is non-blank, so a 'main'
    /// entry with nothing else becomes just {provider: main}.
    /// </summary>
    private static JsonArray EntriesToJson(IReadOnlyList<HermesFallbackEntry> entries)
    {
        var array = new JsonArray();
        foreach (HermesFallbackEntry entry in entries)
        {
            var node = new JsonObject { ["provider"] = entry.Provider };
            if (!string.IsNullOrWhiteSpace(entry.Model))
            {
                node["model"] = entry.Model;
            }

            if (!string.IsNullOrWhiteSpace(entry.BaseUrl))
            {
                node["base_url"] = entry.BaseUrl;
            }

            if (!string.IsNullOrWhiteSpace(entry.KeyEnv))
            {
                node["key_env"] = entry.KeyEnv;
            }

            array.Add(node);
        }

        return array;
    }

    private static bool RequiresRestart(IEnumerable<HermesStructuredEdit> edits)
    {
        // Any edit outside the credential-pool strategies, reverts included, makes the result ask
        // for a restart; an edit on the bare prefix path counts as a credential-pool edit.
        return edits.Any(e => !e.Path.StartsWith("credential_pool_strategies.", StringComparison.Ordinal)
                              && !string.Equals(e.Path, CredentialPoolPrefix, StringComparison.Ordinal));
    }

    private static HermesFailoverApplyResult? WriteFailure(HermesSaveResult result)
    {
        // A parse failure gets a fixed message rather than the manager's error text.
        if (result.ParseFailed)
        {
            return new HermesFailoverApplyResult
            {
                Outcome = HermesFailoverOutcome.WriteFailed,
                Message = "The resulting config.yaml was not valid YAML; nothing was changed."
            };
        }

        // Counted as a failure only when the config was not saved and an error is set; any other
        // result returns null, and the caller builds a success result.
        if (!result.Saved && result.Error is not null)
        {
            return new HermesFailoverApplyResult
            {
                Outcome = HermesFailoverOutcome.WriteFailed,
                Message = result.Error
            };
        }

        return null;
    }

    /// <summary>Only Major.Minor is compared.</summary>
    public static bool VersionSupported(string? running, string? audited)
    {
        // Both sides must yield Major.Minor; a blank or digit-free version on either side fails
        // the check.
        string? runningMM = MajorMinor(running);
        string? auditedMM = MajorMinor(audited);
        return runningMM is not null && auditedMM is not null && string.Equals(runningMM, auditedMM, StringComparison.Ordinal);
    }

    private static string? MajorMinor(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return null;
        }

        Match match = MajorMinorPattern.Match(version);
        // '2.10.3' gives '2.10'; parts are compared as text, so '2.1' and '2.10' differ.
        return match.Success ? $"{match.Groups[1].Value}.{match.Groups[2].Value}" : null;
    }

    private static bool IsMain(string provider) =>
        string.Equals(provider, MainProviderToken, StringComparison.OrdinalIgnoreCase);

    private static bool IsCustom(string provider) =>
        string.Equals(provider, CustomProviderToken, StringComparison.OrdinalIgnoreCase);

    // -- YAML reading --------------------------------------------------------

    private static IReadOnlyList<HermesProviderInfo> ReadProviders(YamlMappingNode root)
    {
        var providers = new List<HermesProviderInfo>();

        // Only the keys of providers are taken; their values are not inspected, so BaseUrl and
        // KeyEnv stay null for these entries.
        if (Resolve(root, new[] { "providers" }) is YamlMappingNode providerMap)
        {
            foreach (KeyValuePair<YamlNode, YamlNode> entry in providerMap.Children)
            {
                if (entry.Key is YamlScalarNode { Value: { Length: > 0 } name })
                {
                    providers.Add(new HermesProviderInfo(name, IsCustom: false, BaseUrl: null, KeyEnv: null));
                }
            }
        }

        // custom_providers is read as a list of mappings; items that are not mappings or lack a
        // non-empty name are skipped.
        if (Resolve(root, new[] { "custom_providers" }) is YamlSequenceNode customList)
        {
            foreach (YamlNode item in customList.Children)
            {
                if (item is not YamlMappingNode map)
                {
                    continue;
                }

                string? name = Scalar(map, "name");
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }

                providers.Add(new HermesProviderInfo(name, IsCustom: true, BaseUrl: Scalar(map, "base_url"), KeyEnv: Scalar(map, "key_env")));
            }
        }

        return providers;
    }

    private static IReadOnlyList<string> ReadAuxiliaryTasksWithModel(
        YamlMappingNode root, out IReadOnlyDictionary<string, IReadOnlyList<HermesFallbackEntry>> auxChains)
    {
        var tasks = new List<string>();
        var chains = new Dictionary<string, IReadOnlyList<HermesFallbackEntry>>(StringComparer.Ordinal);

        if (Resolve(root, new[] { "auxiliary" }) is YamlMappingNode auxMap)
        {
            foreach (KeyValuePair<YamlNode, YamlNode> entry in auxMap.Children)
            {
                // Entries with a non-scalar or empty key, or a value that is not a mapping, are
                // skipped entirely.
                if (entry.Key is not YamlScalarNode { Value: { Length: > 0 } task } || entry.Value is not YamlMappingNode taskMap)
                {
                    continue;
                }

                string? model = Scalar(taskMap, "model");
                // An empty model, or 'auto' in any case, counts as no explicit model.
                if (!string.IsNullOrEmpty(model) && !string.Equals(model, "auto", StringComparison.OrdinalIgnoreCase))
                {
                    tasks.Add(task);
                }

                // The chain is read whether or not the task has a model, so ReadState can show
                // chains that Validate would reject.
                if (Child(taskMap, "fallback_chain") is YamlSequenceNode chainNode)
                {
                    chains[task] = ReadChain(chainNode);
                }
            }
        }

        auxChains = chains;
        return tasks;
    }

    private static IReadOnlyDictionary<string, string> ReadCredentialStrategies(YamlMappingNode root)
    {
        var strategies = new Dictionary<string, string>(StringComparer.Ordinal);
        if (Resolve(root, new[] { CredentialPoolPrefix }) is YamlMappingNode map)
        {
            foreach (KeyValuePair<YamlNode, YamlNode> entry in map.Children)
            {
                if (entry.Key is not YamlScalarNode { Value: { Length: > 0 } provider })
                {
                    continue;
                }

                // Non-scalar or empty values are ignored; strategies are copied as written and not
                // checked against ValidStrategies.
                if (entry.Value is YamlScalarNode { Value: { Length: > 0 } strategy })
                {
                    strategies[provider] = strategy;
                }
            }
        }

        return strategies;
    }

    private static IReadOnlyList<HermesFallbackEntry> ReadChain(YamlNode? node)
    {
        if (node is not YamlSequenceNode sequence)
        {
            // Anything but a list, including a missing key, gives an empty chain.
            return Array.Empty<HermesFallbackEntry>();
        }

        var entries = new List<HermesFallbackEntry>();
        foreach (YamlNode item in sequence.Children)
        {
            // Items that are not mappings or have no provider are dropped, so the returned chain
            // can be shorter than the YAML list.
            HermesFallbackEntry? entry = ReadEntry(item);
            if (entry is not null)
            {
                entries.Add(entry);
            }
        }

        return entries;
    }

    private static HermesFallbackEntry? ReadEntry(YamlNode? node)
    {
        if (node is not YamlMappingNode map)
        {
            return null;
        }

        string? provider = Scalar(map, "provider");
        if (string.IsNullOrWhiteSpace(provider))
        {
            return null;
        }

        return new HermesFallbackEntry
        {
            Provider = provider,
            Model = Scalar(map, "model"),
            BaseUrl = Scalar(map, "base_url"),
            KeyEnv = Scalar(map, "key_env")
        };
    }

    /// <summary>
    /// Null unless the node is a scalar holding an int; '3' gives 3, while '3.0' or 'three' gives
    /// null.
    /// </summary>
    private static int? ReadInt(YamlNode? node) =>
        node is YamlScalarNode { Value: { } value } && int.TryParse(value, out int parsed) ? parsed : null;

    private static YamlMappingNode? TryParseRoot(string? rawText)
    {
        // Empty or whitespace text means no root.
        if (string.IsNullOrWhiteSpace(rawText))
        {
            return null;
        }

        // Any load error is caught and treated as no config; only the first document is used, and
        // a root that is not a mapping also gives null.
        try
        {
            var yaml = new YamlStream();
            using var reader = new StringReader(rawText);
            yaml.Load(reader);
            return yaml.Documents.Count > 0 ? yaml.Documents[0].RootNode as YamlMappingNode : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Walks one mapping level per segment; ['agent', 'api_max_retries'] reads agent, then its
    /// child, and returns null as soon as a step is missing or not a mapping.
    /// </summary>
    private static YamlNode? Resolve(YamlMappingNode root, IReadOnlyList<string> segments)
    {
        YamlNode? current = root;
        foreach (string segment in segments)
        {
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
        // Linear scan with an ordinal, case-sensitive match on scalar keys; the first match is
        // returned.
        foreach (KeyValuePair<YamlNode, YamlNode> entry in map.Children)
        {
            if (entry.Key is YamlScalarNode { Value: { } name } && string.Equals(name, key, StringComparison.Ordinal))
            {
                return entry.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the raw scalar text, or null when the key is missing or its value is a list or
    /// mapping.
    /// </summary>
    private static string? Scalar(YamlMappingNode map, string key) =>
        Child(map, key) is YamlScalarNode { Value: { } value } ? value : null;

    // -- YAML -> JSON (in-memory snapshot only) -------------------------------

    private static JsonNode? YamlToJson(YamlNode? node)
    {
        // Builds the JSON form of a prior value so the ledger can hold it and RevertEdit can write
        // it back.
        switch (node)
        {
            case null:
                return null;

            case YamlScalarNode scalar:
                return ScalarToJson(scalar);

            case YamlSequenceNode sequence:
                var array = new JsonArray();
                foreach (YamlNode item in sequence.Children)
                {
                    array.Add(YamlToJson(item));
                }

                return array;

            case YamlMappingNode map:
                var obj = new JsonObject();
                foreach (KeyValuePair<YamlNode, YamlNode> entry in map.Children)
                {
                    // Entries with non-scalar keys are left out of the JSON object.
                    if (entry.Key is not YamlScalarNode { Value: { } name })
                    {
                        continue;
                    }

                    obj[name] = YamlToJson(entry.Value);
                }

                return obj;

            default:
                // Any other node type gives null, which RevertEdit reads as an absent key.
                return null;
        }
    }

    private static JsonNode? ScalarToJson(YamlScalarNode scalar)
    {
        // A scalar with no value is handled as an empty string.
        string value = scalar.Value ?? string.Empty;

        // Quoted scalars stay strings; only unquoted ones are read as booleans or integers.
        if (scalar.Style is YamlDotNet.Core.ScalarStyle.SingleQuoted or YamlDotNet.Core.ScalarStyle.DoubleQuoted)
        {
            return JsonValue.Create(value);
        }

        // Unquoted True becomes JSON true and unquoted 42 the number 42, while quoted '42' stays
        // the string "42", and decimals or words such as yes stay strings.
        if (string.Equals(value, "true", StringComparison.OrdinalIgnoreCase))
        {
            return JsonValue.Create(true);
        }

        if (string.Equals(value, "false", StringComparison.OrdinalIgnoreCase))
        {
            return JsonValue.Create(false);
        }

        if (long.TryParse(value, out long integer))
        {
            return JsonValue.Create(integer);
        }

        return JsonValue.Create(value);
    }
}
