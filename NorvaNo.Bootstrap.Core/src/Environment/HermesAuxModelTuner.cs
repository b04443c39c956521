using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using NorvaNo.Bootstrap.Core.Tuning;
using YamlDotNet.RepresentationModel;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Planner, validator, and structured editor for Hermes auxiliary-task model routing.
///
/// Hermes runs several internal LLM tasks every session - vision, web_extract, compression,
/// session_search, skills_hub, approval, mcp, title_generation, uncensored - and a task with no
/// provider or model set is 'auto'. The worst of those defaults is the vision route: an image
/// pasted into chat goes to the same provider the chat runs on.
///
/// This tuner writes those routes - a cheap cloud provider/model, or the local Ollama server -
/// and nothing else. It has no compression trigger knobs; those settings belong to the context-hygiene tuner. Every
/// generated key is checked against a forbidden list, and a compression-trigger key throws
/// rather than being written.
///
/// Every key it writes is recorded in an ownership ledger with the value it replaced, so
/// Revert restores exactly.
/// </summary>
public sealed class HermesAuxModelTuner
{
    /// <summary>
    /// The local-fallback path points Hermes at the Ollama server NorvaNo sets up. These
    /// three together are what a local auxiliary route writes.
    /// </summary>
    public const string LocalProvider = "ollama";
    public const string LocalBaseUrl = "http://127.0.0.1:11434/v1";
    public const string LocalApiKey = "ollama-local";

    /// <summary>The Hermes version these settings were audited against.</summary>
    public static string ExpectedVersion =>
        TuningCatalog.AuditedVersion(TuningAgent.Hermes);

    /// <summary>
    /// Well-known providers the running build recognises without a matching provider entry
    /// in config.yaml.
    ///
    /// <para>
    /// A cloud provider route still has to name one of these, a configured provider, or a
    /// discovered custom provider - an unknown entry is refused client-side, because the
    /// failure mode for a route to an unauthenticated provider is silent.
    /// </para>
    /// </summary>
    private static readonly HashSet<string> KnownRegistryProviders = new(StringComparer.OrdinalIgnoreCase)
    {
        "openai", "openai-api", "openai-codex",
        "anthropic", "claude", "claude-code",
        "gemini", "google", "vertex",
        "openrouter", "nous", "novita", "zai", "kimi-coding", "kimi-coding-cn",
        "arcee", "gmi", "minimax", "minimax-cn", "minimax-oauth",
        "xai", "xai-oauth", "grok", "grok-oauth",
        "alibaba", "alibaba-coding-plan", "kilocode", "xiaomi", "mimo",
        "tencent-tokenhub", "opencode-zen", "opencode-go",
        "deepseek", "huggingface", "hf", "azure-foundry",
        "bedrock", "nvidia", "ollama-cloud", "qwen-oauth", "stepfun",
        "lmstudio", "copilot", "custom",
    };

    /// <summary>
    /// Markers that a cloud model is vision-capable. Substring match, deliberately loose:
    /// a false negative is the costly direction - an image paste that errors mid-chat.
    /// </summary>
    private static readonly string[] CloudVisionMarkers =
    {
        "gpt-4o", "gpt-4.1", "gpt-5", "o4",
        "gemini",
        "claude-3", "claude-4", "claude-sonnet", "claude-opus", "claude-haiku",
        "llava", "pixtral", "vision",
        "qwen2.5-vl", "qwen2-vl", "qwen3-vl",
        "internvl",
        "gemma-3", "gemma3",
        "llama-3.2", "llama3.2-vision",
        "phi-3.5-vision", "phi-4",
    };

    /// <summary>
    /// Prefixes this tuner must never write - they belong to the context-hygiene tuner. A generated compression-trigger
    /// key would change when Hermes compacts the main session, so it is refused at runtime.
    /// </summary>
    private static readonly string[] ForbiddenCompressionPrefixes =
    {
        "compression.threshold",
        "compression.target_ratio",
        "compression.protect_",
    };

    private readonly IAgentVersionProvider _versionProvider;

    public HermesAuxModelTuner(IAgentVersionProvider versionProvider)
    {
        _versionProvider = versionProvider ?? throw new ArgumentNullException(nameof(versionProvider));
    }

    /// <summary>True when a cloud model name looks capable of image input.</summary>
    public static bool IsCloudVisionModel(string? model)
    {
        if (string.IsNullOrWhiteSpace(model))
        {
            return false;
        }

        // The comparison ignores letter case, so 'Gemini-2.0-Flash' matches the 'gemini' marker.
        return CloudVisionMarkers.Any(m => model.Contains(m, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reads which auxiliary routes are currently set and what Hermes will actually do for
    /// each one. An empty provider and model combination is 'auto'.
    /// </summary>
    public HermesAuxModelState ReadState()
    {
        var read = HermesConfigManager.Read();
        var root = TryParseRoot(read.RawText);

        var tasks = new List<HermesAuxTaskCurrent>(HermesAuxTaskRegistry.All.Count);
        foreach (var descriptor in HermesAuxTaskRegistry.All)
        {
            var provider = root is null ? null : ReadString(Resolve(root, new[] { "auxiliary", descriptor.Key, "provider" }));
            var model = root is null ? null : ReadString(Resolve(root, new[] { "auxiliary", descriptor.Key, "model" }));
            var baseUrl = root is null ? null : ReadString(Resolve(root, new[] { "auxiliary", descriptor.Key, "base_url" }));
            tasks.Add(new HermesAuxTaskCurrent
            {
                Key = descriptor.Key,
                Provider = provider,
                Model = model,
                BaseUrl = baseUrl,
                EffectiveKind = ClassifyEffective(provider, model, baseUrl),
            });
        }

        return new HermesAuxModelState
        {
            ConfigExists = read.ConfigExists,
            TitleGenerationEnabled = root is null ? null : ReadBool(Resolve(root, new[] { "auxiliary", "title_generation", "enabled" })),
            Tasks = tasks,
        };
    }

    private static AuxRouteKind ClassifyEffective(string? provider, string? model, string? baseUrl)
    {
        // Any base_url marks the route as Local, even with a cloud provider set, because Hermes
        // then talks to that endpoint directly.
        if (!string.IsNullOrWhiteSpace(baseUrl))
        {
            return AuxRouteKind.Local;
        }

        // Provider 'auto' counts as unset, so 'auto' with no model reads as Off.
        var hasProvider = !string.IsNullOrWhiteSpace(provider) && !string.Equals(provider, "auto", StringComparison.OrdinalIgnoreCase);
        var hasModel = !string.IsNullOrWhiteSpace(model);
        if (!hasProvider && !hasModel)
        {
            return AuxRouteKind.Off;
        }

        // A provider/model pair with no base_url is Hermes' cloud path whether or not the
        // user typed a recognised provider.
        return AuxRouteKind.CheapCloud;
    }

    /// <summary>
    /// Validates a plan and returns every problem, side-effect-free - used for the picker's
    /// live status line and re-checked inside <see cref="ApplyAsync"/>. An empty list means
    /// the plan is valid. Each message names the offending task and gives a concrete fix, so
    /// the UI can show it verbatim.
    /// </summary>
    public IReadOnlyList<string> Validate(HermesAuxModelPlan plan, HermesAuxLocalAvailability availability)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Null availability is treated as no local server, so every Local route then fails
        // validation.
        availability ??= HermesAuxLocalAvailability.Unavailable;

        var errors = new List<string>();
        // A disabled plan has nothing to validate; ApplyAsync then builds an empty desired set and
        // only reverts.
        if (!plan.Enabled)
        {
            return errors;
        }

        var registry = ProviderRegistry();
        foreach (var (key, route) in plan.Tasks)
        {
            // An Off or null route is skipped before the registry lookup, so an unknown key that
            // is Off produces no error.
            if (route is null || route.Kind == AuxRouteKind.Off)
            {
                continue;
            }

            var descriptor = HermesAuxTaskRegistry.Find(key);
            if (descriptor is null)
            {
                errors.Add($"'{key}' is not a known Hermes auxiliary task.");
                continue;
            }

            // Advanced tasks are refused here and silently skipped in BuildDesiredValues; the
            // error makes the user enable the section rather than lose the route unnoticed.
            if (descriptor.IsAdvanced && !plan.IncludeAdvanced)
            {
                errors.Add($"'{descriptor.DisplayName}' is an advanced (undocumented) task and can only be routed when the advanced section is enabled.");
                continue;
            }

            switch (route.Kind)
            {
                case AuxRouteKind.CheapCloud:
                    ValidateCloud(descriptor, route, registry, errors);
                    break;
                case AuxRouteKind.Local:
                    ValidateLocal(descriptor, route, availability, errors);
                    break;
            }
        }

        return errors;
    }

    private static void ValidateCloud(HermesAuxTaskDescriptor descriptor, AuxTaskRoute route, ProviderRegistrySnapshot registry, List<string> errors)
    {
        var provider = route.Provider?.Trim();
        var model = route.Model?.Trim();

        if (string.IsNullOrWhiteSpace(provider))
        {
            errors.Add($"'{descriptor.DisplayName}': choose a provider for the cheap-cloud route.");
        }
        else if (!registry.Resolves(provider))
        {
            errors.Add($"'{descriptor.DisplayName}': provider '{provider}' is not a configured or known Hermes provider. " +
                       "A route to an unauthenticated provider fails silently, so it was refused.");
        }

        if (string.IsNullOrWhiteSpace(model))
        {
            errors.Add($"'{descriptor.DisplayName}': choose a model for the cheap-cloud route.");
            // Without a model there is nothing to run the vision check against, so validation
            // stops here.
            return;
        }

        // The check uses loose substring markers, so 'gpt-4o-mini' passes through 'gpt-4o', and
        // any name containing 'vision' passes too.
        if (descriptor.RequiresVision && !IsCloudVisionModel(model))
        {
            errors.Add($"'{descriptor.DisplayName}' needs a vision-capable model. '{model}' is not recognised as one - " +
                       "pick a multimodal model (e.g. a Gemini Flash, GPT-4o, or Claude vision model).");
        }
    }

    private static void ValidateLocal(HermesAuxTaskDescriptor descriptor, AuxTaskRoute route, HermesAuxLocalAvailability availability, List<string> errors)
    {
        var model = route.Model?.Trim();

        // Availability is checked first, so a down server gives one clear error instead of a
        // not-pulled error for every model.
        if (!availability.Available)
        {
            errors.Add($"'{descriptor.DisplayName}': the local Ollama endpoint is not available. Set up the local model first, then route this task locally.");
            return;
        }

        if (string.IsNullOrWhiteSpace(model))
        {
            errors.Add($"'{descriptor.DisplayName}': choose a pulled local model for the local route.");
            return;
        }

        // The match against the pulled set uses that set's own comparer, which this code does not
        // set.
        if (!availability.PulledModels.Contains(model))
        {
            errors.Add($"'{descriptor.DisplayName}': '{model}' is not a model pulled on the local Ollama server. " +
                       "Pull it first, or pick one that is already available.");
            return;
        }

        if (descriptor.RequiresVision && !availability.VisionCapableModels.Contains(model))
        {
            errors.Add($"'{descriptor.DisplayName}' needs a vision-capable model, but the local model '{model}' does not " +
                       "support image input. Pull a multimodal local model (e.g. gemma3:12b) or use a cheap-cloud vision model.");
        }
    }

    // ---- apply ---------------------------------------------------------------

    /// <summary>
    /// Validates, refuses on an unsupported Hermes version, then writes the auxiliary routes as
    /// one structured batch - reverting every route this tool owns but the new plan no longer
    /// carries. Returns a result the caller MUST inspect; the ledger is always returned whole.
    /// </summary>
    public async Task<HermesAuxModelApplyResult> ApplyAsync(
        HermesAuxModelPlan plan,
        HermesAuxLocalAvailability availability,
        IReadOnlyList<HermesFailoverOwnedKey> currentLedger,
        string? gatewayUrl,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        availability ??= HermesAuxLocalAvailability.Unavailable;
        // A null ledger means this tool owns no keys yet.
        currentLedger ??= Array.Empty<HermesFailoverOwnedKey>();

        var validationErrors = Validate(plan, availability);
        if (validationErrors.Count > 0)
        {
            return new HermesAuxModelApplyResult
            {
                Outcome = HermesAuxModelOutcome.ValidationFailed,
                Message = "The auxiliary-model routing did not validate.",
                ValidationErrors = validationErrors,
                OwnedKeys = currentLedger,
            };
        }

        var desired = BuildDesiredValues(plan);

        string? detected = null;
        // The version gate runs only when something will be written; a pure revert of owned keys
        // goes ahead even when the running Hermes version cannot be detected.
        if (desired.Count > 0)
        {
            detected = await _versionProvider.GetRunningVersionAsync(TuningAgent.Hermes, ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(detected))
            {
                return new HermesAuxModelApplyResult
                {
                    Outcome = HermesAuxModelOutcome.VersionUndetected,
                    DetectedVersion = detected,
                    Message = $"Could not detect the running Hermes version, so auxiliary routing was not written. " +
                              $"These settings target Hermes {ExpectedVersion}.",
                    OwnedKeys = currentLedger,
                };
            }

            if (!VersionSupported(detected, ExpectedVersion))
            {
                return new HermesAuxModelApplyResult
                {
                    Outcome = HermesAuxModelOutcome.VersionUnsupported,
                    DetectedVersion = detected,
                    Message = $"These auxiliary-routing settings target Hermes {ExpectedVersion}, but {detected} is " +
                              "running. Nothing was written.",
                    OwnedKeys = currentLedger,
                };
            }
        }

        if (desired.Count > 0)
        {
            detected = await _versionProvider.GetRunningVersionAsync(TuningAgent.Hermes, ct).ConfigureAwait(false);
        }
        // Config is re-read after the version check so prior values come from the current file.
        var root = TryParseRoot(HermesConfigManager.Read().RawText);
        var currentOwned = currentLedger.ToDictionary(k => k.Path, StringComparer.Ordinal);

        var edits = new List<HermesStructuredEdit>();
        var newLedger = new List<HermesFailoverOwnedKey>();

        foreach (var (path, json) in desired)
        {
            // A key already in the ledger keeps its first recorded prior value, so repeated
            // applies never overwrite the user's original setting with a value this tool wrote
            // itself.
            currentOwned.TryGetValue(path, out var prior);
            // Only keys not yet owned take their prior value from the live config; a missing key
            // or a non-scalar node records null, which Revert turns into key removal.
            var priorValue = prior is not null
                ? prior.PriorValue
                : root is null ? null : YamlToJson(Resolve(root, path.Split('.')));

            edits.Add(new HermesStructuredEdit(path, HermesEditKind.SetScalar, json));
            newLedger.Add(new HermesFailoverOwnedKey
            {
                Path = path,
                Kind = HermesEditKind.SetScalar,
                PriorValue = priorValue,
            });
        }

        // Routes the user previously set through this tool but has since turned off.
        foreach (var owned in currentLedger)
        {
            if (desired.ContainsKey(owned.Path))
            {
                continue;
            }

            edits.Add(RevertEdit(owned));
        }

        // No desired keys and no owned keys means nothing to write; no snapshot is taken and no
        // restart is needed.
        if (edits.Count == 0)
        {
            return new HermesAuxModelApplyResult
            {
                Outcome = HermesAuxModelOutcome.NoChange,
                DetectedVersion = detected,
                OwnedKeys = newLedger,
            };
        }

        var result = HermesConfigManager.ApplyStructuredEdits(edits, gatewayUrl);
        var failure = WriteFailure(result);
        if (failure is not null)
        {
            // On a failed write the old ledger is returned unchanged, because nothing on disk
            // moved and the new ledger would claim ownership of keys never written.
            return failure with { OwnedKeys = currentLedger };
        }

        return new HermesAuxModelApplyResult
        {
            Outcome = desired.Count > 0 ? HermesAuxModelOutcome.Applied : HermesAuxModelOutcome.Reverted,
            SnapshotId = result.SnapshotId,
            DetectedVersion = detected,
            RestartRequired = true,
            Warnings = result.Warnings,
            OwnedKeys = newLedger,
        };
    }

    /// <summary>
    /// Restores every route this tool changed, from the ledger alone.
    /// </summary>
    public HermesAuxModelApplyResult Revert(IReadOnlyList<HermesFailoverOwnedKey> ledger, string? gatewayUrl)
    {
        ledger ??= Array.Empty<HermesFailoverOwnedKey>();
        // An empty ledger returns early so no empty edit batch or snapshot is made.
        if (ledger.Count == 0)
        {
            return new HermesAuxModelApplyResult
            {
                Outcome = HermesAuxModelOutcome.NoChange,
                OwnedKeys = Array.Empty<HermesFailoverOwnedKey>(),
            };
        }

        var result = HermesConfigManager.ApplyStructuredEdits(ledger.Select(RevertEdit).ToList(), gatewayUrl);
        var failure = WriteFailure(result);
        if (failure is not null)
        {
            // The caller keeps the full ledger on failure so a later Revert can retry every key.
            return failure with { OwnedKeys = ledger };
        }

        return new HermesAuxModelApplyResult
        {
            Outcome = HermesAuxModelOutcome.Reverted,
            SnapshotId = result.SnapshotId,
            RestartRequired = true,
            Warnings = result.Warnings,
            OwnedKeys = Array.Empty<HermesFailoverOwnedKey>(),
        };
    }

    // ---- pure pieces ---------------------------------------------------------

    /// <summary>
    /// The desired auxiliary.* leaf values for a plan - empty when Enabled is off, because
    /// then every owned route must be reverted instead. Off-by-kind tasks are omitted rather
    /// than written as 'auto'.
    /// </summary>
    internal static Dictionary<string, JsonNode?> BuildDesiredValues(HermesAuxModelPlan plan)
    {
        var values = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
        if (!plan.Enabled)
        {
            return values;
        }

        foreach (var descriptor in HermesAuxTaskRegistry.All)
        {
            if (!plan.Tasks.TryGetValue(descriptor.Key, out var route) || route is null || route.Kind == AuxRouteKind.Off)
            {
                continue;
            }

            if (descriptor.IsAdvanced && !plan.IncludeAdvanced)
            {
                continue;
            }

            var path = $"auxiliary.{descriptor.Key}";
            switch (route.Kind)
            {
                case AuxRouteKind.CheapCloud:
                    // Validate has already rejected an empty provider or model for this route, so
                    // the null-forgiving trims here rely on Validate running first, as ApplyAsync
                    // always does.
                    values[$"{path}.provider"] = JsonValue.Create(route.Provider!.Trim());
                    values[$"{path}.model"] = JsonValue.Create(route.Model!.Trim());
                    // base_url is deliberately NOT touched: a cheap-cloud route must not
                    // clobber an OpenRouter/OpenAI-compat endpoint the user set by hand.
                    break;
                case AuxRouteKind.Local:
                    values[$"{path}.provider"] = JsonValue.Create(LocalProvider);
                    values[$"{path}.base_url"] = JsonValue.Create(LocalBaseUrl);
                    values[$"{path}.model"] = JsonValue.Create(route.Model!.Trim());
                    values[$"{path}.api_key"] = JsonValue.Create(LocalApiKey);
                    break;
            }
        }

        // The guard runs on the final key set, so any route shape added later that produces a
        // compression-trigger path throws before anything reaches the batch.
        AssertNoCompressionTriggerKeys(values.Keys);
        return values;
    }

    /// <summary>
    /// A runtime guard against the context-hygiene tuner's territory, so a defect that could change session
    /// compaction behaviour fails loudly instead of being written.
    /// </summary>
    private static void AssertNoCompressionTriggerKeys(IEnumerable<string> keys)
    {
        foreach (var key in keys)
        {
            // Prefix match with ordinal comparison: 'compression.protect_' covers every protect_*
            // key, while other compression.* keys, such as an auxiliary compression route, are not
            // caught.
            if (ForbiddenCompressionPrefixes.Any(p => key.StartsWith(p, StringComparison.Ordinal)))
            {
                throw new InvalidOperationException(
                    $"HermesAuxModelTuner attempted to write compression-trigger key '{key}', which belongs to #13.");
            }
        }
    }

    private static HermesStructuredEdit RevertEdit(HermesFailoverOwnedKey owned)
    {
        // A recorded prior value is written back with its original edit kind; a null prior means
        // the key did not exist before, so it is removed instead of being set to null.
        return owned.PriorValue is not null
            ? new HermesStructuredEdit(owned.Path, owned.Kind, owned.PriorValue)
            : new HermesStructuredEdit(owned.Path, HermesEditKind.RemoveKey, null);
    }

    private static HermesAuxModelApplyResult? WriteFailure(HermesSaveResult result)
    {
        if (result.ParseFailed)
        {
            return new HermesAuxModelApplyResult
            {
                Outcome = HermesAuxModelOutcome.WriteFailed,
                Message = "The resulting config.yaml was not valid YAML; nothing was changed.",
            };
        }

        if (!result.Saved && result.Error is not null)
        {
            return new HermesAuxModelApplyResult
            {
                Outcome = HermesAuxModelOutcome.WriteFailed,
                Message = result.Error,
            };
        }

        return null;
    }

    // ---- discovery -----------------------------------------------------------

    private sealed record ProviderRegistrySnapshot(IReadOnlySet<string> Configured, IReadOnlySet<string> CustomNames)
    {
        /// <summary>
        /// A provider resolves when it is a documented built-in, was discovered in either
        /// registry shape, or is a 'custom:NAME' reference whose NAME was discovered. An
        /// unknown custom: name is refused client-side.
        /// </summary>
        public bool Resolves(string provider)
        {
            var trimmed = provider.Trim();
            // 'auto' is refused because a cheap-cloud route has to name a real provider; 'auto'
            // would fall back to the chat provider.
            if (trimmed.Length == 0 || string.Equals(trimmed, "auto", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (KnownRegistryProviders.Contains(trimmed) || Configured.Contains(trimmed))
            {
                return true;
            }

            // Only 'custom:NAME' is checked against custom_providers names; a bare custom name
            // resolves only when it also appears under providers or in the built-in list.
            if (trimmed.StartsWith("custom:", StringComparison.OrdinalIgnoreCase))
            {
                // For example, 'custom:local-llm' looks up 'local-llm' case-insensitively.
                var name = trimmed["custom:".Length..];
                return CustomNames.Contains(name);
            }

            return false;
        }
    }

    private ProviderRegistrySnapshot ProviderRegistry()
    {
        var root = TryParseRoot(HermesConfigManager.Read().RawText);
        var configured = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var customNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (root is not null)
        {
            // Named providers under the 'providers' mapping count as configured for both plain and
            // custom: routes.
            if (Resolve(root, new[] { "providers" }) is YamlMappingNode providers)
            {
                foreach (var entry in providers.Children)
                {
                    // Only non-empty scalar keys count, so a null or complex key under providers
                    // is ignored.
                    if (entry.Key is YamlScalarNode { Value: { Length: > 0 } name })
                    {
                        configured.Add(name);
                    }
                }
            }

            // custom_providers is a sequence of mappings; only entries with a non-empty 'name' are
            // kept.
            if (Resolve(root, new[] { "custom_providers" }) is YamlSequenceNode custom)
            {
                foreach (var entry in custom.Children.OfType<YamlMappingNode>())
                {
                    var name = ReadString(Child(entry, "name"));
                    if (!string.IsNullOrEmpty(name))
                    {
                        customNames.Add(name!);
                    }
                }
            }
        }

        return new ProviderRegistrySnapshot(configured, customNames);
    }

    // ---- version gate --------------------------------------------------------

    private static readonly Regex MajorMinorPattern = new(@"(\d+)\.(\d+)", RegexOptions.Compiled);

    /// <summary>True when the running build shares major.minor with the audited one.</summary>
    public static bool VersionSupported(string? running, string audited)
    {
        // Only major.minor is compared, so any patch level is accepted: '1.4.9' matches an audited
        // '1.4.0', but '1.5.0' does not.
        var a = MajorMinor(running);
        var b = MajorMinor(audited);
        // A version string with no 'N.N' in it never matches, and ApplyAsync then refuses to
        // write.
        return a is not null && b is not null && string.Equals(a, b, StringComparison.Ordinal);
    }

    private static string? MajorMinor(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return null;
        }

        // The first 'N.N' anywhere in the text is used, so 'hermes v2.3.1-rc' yields '2.3'.
        var match = MajorMinorPattern.Match(version);
        return match.Success ? $"{match.Groups[1].Value}.{match.Groups[2].Value}" : null;
    }

    // ---- YAML helpers --------------------------------------------------------

    private static YamlMappingNode? TryParseRoot(string? rawText)
    {
        if (string.IsNullOrWhiteSpace(rawText))
        {
            return null;
        }

        try
        {
            var stream = new YamlStream();
            using var reader = new StringReader(rawText);
            stream.Load(reader);
            // A config whose root is a scalar or sequence is treated like an empty one, and every
            // read then returns null.
            return stream.Documents.Count > 0 ? stream.Documents[0].RootNode as YamlMappingNode : null;
        }
        catch
        {
            return null;
        }
    }

    private static YamlNode? Resolve(YamlMappingNode root, IReadOnlyList<string> segments)
    {
        YamlNode cursor = root;
        foreach (var segment in segments)
        {
            if (cursor is not YamlMappingNode map)
            {
                return null;
            }

            var child = Child(map, segment);
            if (child is null)
            {
                return null;
            }

            cursor = child;
        }

        return cursor;
    }

    private static YamlNode? Child(YamlMappingNode map, string key)
    {
        foreach (var entry in map.Children)
        {
            // Keys are matched with case-sensitive ordinal comparison, the way YAML compares keys,
            // and the first match wins when a key is duplicated.
            if (entry.Key is YamlScalarNode { Value: { } name } && string.Equals(name, key, StringComparison.Ordinal))
            {
                return entry.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// An empty scalar reads as null, the same as a missing key.
    /// </summary>
    private static string? ReadString(YamlNode? node)
        => node is YamlScalarNode { Value: { Length: > 0 } value } ? value : null;

    private static bool? ReadBool(YamlNode? node)
    {
        if (node is not YamlScalarNode { Value: { } value })
        {
            return null;
        }

        // Only literal true and false, in any letter case, are recognised; YAML 1.1 words like
        // 'yes' give null.
        if (string.Equals(value, "true", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(value, "false", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return null;
    }

    private static JsonNode? YamlToJson(YamlNode? node)
    {
        if (node is not YamlScalarNode scalar)
        {
            return null;
        }

        var text = scalar.Value ?? string.Empty;
        // Quoted scalars stay strings, so a quoted "8080" is restored as text and not turned into
        // a number on revert.
        if (scalar.Style is YamlDotNet.Core.ScalarStyle.SingleQuoted or YamlDotNet.Core.ScalarStyle.DoubleQuoted)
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

        // Integers are tried before doubles, so '42' comes back as a long, not 42.0.
        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var asLong))
        {
            return JsonValue.Create(asLong);
        }

        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var asDouble))
        {
            return JsonValue.Create(asDouble);
        }

        // Anything else, including an unquoted empty value, is kept as text.
        return JsonValue.Create(text);
    }
}
