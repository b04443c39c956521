using System.Linq;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Bootstrap.Core.Integrations;

namespace NorvaNo.Bootstrap.Core.Agents;

/// <summary>
/// Reads and writes Hermes's own default model. Hermes keeps its
/// model selection in <c>config.yaml</c> (resolved via
/// <see cref="HermesHome"/>) under a <c>model:</c> key:
/// <code>
/// model:
///   provider: nous
///   default: "moonshotai/kimi-k2.6"
///   api_mode: chat_completions
/// </code>
/// Provider API keys are stored in the SecretStore at
/// <c>providers/&lt;provider&gt;/apiKey</c>, never in <c>config.yaml</c>.
/// </summary>
/// <remarks>
/// Edits go through <see cref="HermesConfigYamlEditor"/>, which rewrites only the
/// keys being set and leaves the rest of the file in place.
/// </remarks>
public static class HermesModelService
{
    /// <summary>Hermes' default API mode - <c>chat_completions</c>.</summary>
    public const string DefaultApiMode = "chat_completions";

    /// <summary>
    /// The Hermes provider name for a user-supplied OpenAI-compatible endpoint (a local
    /// LM Studio / Ollama). The same name is reused for every local model.
    /// </summary>
    public const string LocalProvider = "custom";

    /// <summary>
    /// Placeholder <c>api_key</c> written for a local endpoint when no key is given,
    /// so the key is never empty.
    /// </summary>
    public const string LocalKeylessSentinel = "ollama-local";

    /// <summary>
    /// Minimum context window written as a local model's <c>context_length</c>;
    /// a larger recommended size wins.
    /// </summary>
    public const int MinimumContextLength = 64000;

    /// <summary>Hermes' top-level <c>model:</c> key.</summary>
    private const string ModelKey = "model";

    /// <summary>Serializes read/modify/replace on <c>config.yaml</c>.</summary>
    private static readonly object s_fileLock = new();

    /// <summary>The catalog id for OpenAI.</summary>
    private const string OpenAiCatalogId = "openai";

    /// <summary>Hermes' image-generation block in <c>config.yaml</c>.</summary>
    private const string ImageGenKey = "image_gen";

    /// <summary>Hermes' OpenAI image provider tag.</summary>
    private const string OpenAiImageProvider = "openai";

    /// <summary>The cheap GPT Image tier.</summary>
    private const string OpenAiImageModel = "gpt-image-2-low";

    /// <summary>
    /// Test seam overriding the resolved <c>config.yaml</c> path; when null (production),
    /// the path is resolved through <see cref="HermesHome"/>.
    /// </summary>
    internal static string? ConfigPathOverride { get; set; }

    /// <summary>
    /// Hermes API modes NorvaNo writes; anything else means
    /// <see cref="DefaultApiMode"/>.
    /// </summary>
    private static readonly HashSet<string> ValidApiModes
        = new(StringComparer.Ordinal)
        {
            "chat_completions",
            "anthropic_messages",
            "codex_responses",
            "bedrock_converse"
        };

    /// <summary>
    /// NorvaNo-supported Hermes providers, derived from the shared
    /// <see cref="AgentProviderCatalog"/> (Hermes rows) joined with the curated
    /// model catalog. Rows without a catalog id or catalog entry are skipped.
    /// The full list is surfaced via <see cref="Providers"/>.
    /// </summary>
    private static IReadOnlyList<HermesProvider> BuildProviders()
    {
        // The list follows AgentProviderCatalog's order, which is the order the picker shows.
        var list = new List<HermesProvider>();
        foreach (var ap in AgentProviderCatalog.GetProviders("hermes"))
        {
            // Rows without a catalog id have no curated model map to join, so they are left out of
            // Providers entirely.
            if (string.IsNullOrWhiteSpace(ap.CatalogId))
            {
                continue;
            }
            var model = ModelCatalog.GetProvider(ap.CatalogId!);
            if (model == null)
            {
                continue; // curated model map owns DisplayName / baseUrl / curated models
            }
            list.Add(new HermesProvider
            {
                Provider = ap.Id,
                DisplayName = model.DisplayName,
                DefaultModel = ResolveProviderModelId(model, model.DefaultModel),
                ApiKeyEnvVar = ap.EnvVar ?? string.Empty,
                ApiMode = ap.Api ?? DefaultApiMode,
                BaseUrl = model.BaseUrl,
                ApiKeyUrl = ap.ApiKeyUrl ?? model.ApiKeyUrl,
                ApiKeyGuide = ap.ApiKeyGuide ?? model.ApiKeyGuide,
                Models = model.Models
            });
        }

        return list;
    }

    /// <summary>
    /// The id Hermes itself uses for this entry's default: the matching model's
    /// <see cref="KnownModelEntry.ProviderModelId"/>, or the canonical id when no
    /// curated model matches.
    /// </summary>
    private static string ResolveProviderModelId(KnownProviderEntry entry, string canonicalId)
    {
        // Ids are compared ignoring case. The first match wins if the curated list holds
        // duplicates.
        var match = entry.Models.FirstOrDefault(m =>
            string.Equals(m.Id, canonicalId, StringComparison.OrdinalIgnoreCase));
        return match?.ProviderModelId ?? canonicalId;
    }

    /// <summary>
    /// The provider set NorvaNo supports for Hermes, in picker order.
    /// </summary>
    public static IReadOnlyList<HermesProvider> Providers { get; } = BuildProviders();

    /// <summary>
    /// The curated Hermes models as a picker list, spanning every provider. Each entry's
    /// <see cref="OpenClawModelEntry.Id"/> is Hermes' model id
    /// (<see cref="KnownModelEntry.ProviderModelId"/>).
    /// </summary>
    public static IReadOnlyList<OpenClawModelEntry> ListModels() =>
        Providers
            .SelectMany(p => p.Models.Select(m => new OpenClawModelEntry
            {
                Id = m.ProviderModelId,
                Provider = p.Provider,
                DisplayName = $"{m.DisplayName} ({p.DisplayName})"
            }))
            .ToList();

    /// <summary>Find a supported provider by its Hermes provider name (case-insensitive).</summary>
    public static HermesProvider? FindProvider(string? provider) =>
        Providers.FirstOrDefault(p =>
            string.Equals(p.Provider, provider, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Maps a Hermes provider name to its curated catalog id, or null when the
    /// provider is unknown.
    /// </summary>
    public static string? CatalogProviderId(string? hermesProvider) =>
        AgentProviderCatalog.Find("hermes", hermesProvider)?.CatalogId;

    /// <summary>Read Hermes' current model from <c>config.yaml</c>.</summary>
    public static HermesModelStatus GetModelStatus(Action<string>? log = null) =>
        GetModelStatus(log, OpenClawMcpBridgeConfig.ResolveSecretStoreExePath, OpenClawMcpBridgeConfig.RunSecretStoreCommand);

    /// <summary>Read Hermes' current model from <c>config.yaml</c>. Internal overload: injects SecretStore I/O.</summary>
    internal static HermesModelStatus GetModelStatus(
        Action<string>? log, Func<string?> resolveSecretStoreExe, Func<string, string, (bool Ok, string Output)> runSecretStore)
    {
        // Reads share the write lock so a status read never sees a file mid-replace by SetModel.
        lock (s_fileLock)
        {
            var path = ResolveConfigPath();
            if (!File.Exists(path))
            {
                log?.Invoke("Hermes config.yaml not found.");
                return new HermesModelStatus();
            }
            try
            {
                // TryLoad returns null for an empty or whitespace-only file and for a stream with
                // no documents, so both cases fall through to the same "not configured" result as
                // a missing model key.
                var stream = TryLoad(path);
                // Only a mapping root can hold model:, so a list or scalar document reads as not
                // configured.
                var root = stream == null ? null : RootMapping(stream);
                if (root == null || !TryGetChild(root, ModelKey, out _, out var modelNode))
                {
                    log?.Invoke("No 'model:' key in config.yaml.");
                    return new HermesModelStatus();
                }
                // A model key with a scalar or sequence value is treated as unset rather than as
                // an error, so a hand-edited file never makes the status read throw.
                if (modelNode is not YamlMappingNode model)
                {
                    // A non-mapping `model:` (such as an empty string) means "not configured".
                    log?.Invoke("'model:' is the empty-string sentinel (not configured).");
                    return new HermesModelStatus();
                }

                var prov = ReadScalar(model, "provider");
                var def = ReadScalar(model, "default");
                // A provider without a default model is reported as unconfigured, and the
                // SecretStore probe is skipped so no external command runs for a half-written
                // block.
                if (string.IsNullOrWhiteSpace(def))
                {
                    log?.Invoke("'model.default' is empty (not configured).");
                    return new HermesModelStatus();
                }
                log?.Invoke($"Hermes model: {prov}/{def}");
                // The key probe runs inside the file lock, so a concurrent SetModel cannot slip a
                // key write between the config read and the probe.
                var keyPresent = ApiKeyStoredInSecretStore(prov, resolveSecretStoreExe, runSecretStore, log);
                return new HermesModelStatus
                {
                    ModelConfigured = true,
                    Provider = prov,
                    DefaultModel = def,
                    ProviderKeyPresent = keyPresent
                };
            }
            catch (Exception ex)
            {
                log?.Invoke($"Failed to read Hermes model status: {ex.Message}");
                return new HermesModelStatus();
            }
        }
    }

    /// <summary>
    /// True when the provider's API key is in the shared secret store
    /// (<c>providers/&lt;provider&gt;/apiKey</c>). Read-only probe.
    /// </summary>
    private static bool ApiKeyStoredInSecretStore(
        string? provider,
        Func<string?> resolveSecretStoreExe,
        Func<string, string, (bool Ok, string Output)> runSecretStore,
        Action<string>? log)
    {
        if (string.IsNullOrWhiteSpace(provider))
        {
            return false;
        }

        // The lookup maps any casing of a curated name to its catalog spelling, so "OpenAI" and
        // "openai" probe the same path. An unknown provider is probed under the name exactly as
        // written.
        var canonicalProvider = FindProvider(provider)?.Provider ?? provider;
        var cred = "providers/" + canonicalProvider + "/apiKey";
        var exe = resolveSecretStoreExe();
        if (exe == null)
        {
            log?.Invoke("SecretStore not available; cannot verify the provider key.");
            return false;
        }

        var (ok, output) = runSecretStore(exe, "get " + cred);
        // A successful command with blank output still counts as absent, so an empty stored value
        // never reports the key as present.
        if (ok && !string.IsNullOrWhiteSpace(output))
        {
            log?.Invoke("SecretStore has a value at " + cred + ".");
            return true;
        }
        log?.Invoke("SecretStore has no value at " + cred + ".");
        return false;
    }

    /// <summary>Patch the <c>model:</c> block on <c>config.yaml</c>.</summary>
    public static (bool Ok, string? Error) SetModel(
        string provider, string defaultModel, string? apiKey = null, string baseUrl = "", string? apiMode = null) =>
        SetModel(provider, defaultModel, apiKey, baseUrl, apiMode, OpenClawMcpBridgeConfig.ResolveSecretStoreExePath, OpenClawMcpBridgeConfig.RunSecretStoreCommand);

    /// <summary>Patch the <c>model:</c> block on <c>config.yaml</c> via <see cref="HermesConfigYamlEditor"/>.</summary>
    internal static (bool Ok, string? Error) SetModel(
        string provider, string defaultModel, string? apiKey, string baseUrl, string? apiMode,
        Func<string?> resolveSecretStoreExe, Func<string, string, (bool Ok, string Output)> runSecretStore)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(provider);
        ArgumentException.ThrowIfNullOrWhiteSpace(defaultModel);

        // Only gpt-5* OpenAI models get codex_responses; every other model keeps the
        // requested (or default) mode.
        var mode = ResolveEffectiveApiMode(provider, defaultModel, apiMode);

        lock (s_fileLock)
        {
            try
            {
                var path = ResolveConfigPath();
                var editor = HermesConfigYamlEditor.Load(path);
                // The four keys are always written together, so a previous base_url or api_mode
                // cannot linger from another provider, and a local model's api_key and
                // context_length are dropped. An empty base_url is written as '' rather than
                // dropped.
                editor.SetScalar(new[] { ModelKey, "provider" }, ProviderScalar(provider));
                editor.SetScalar(new[] { ModelKey, "default" }, DefaultModelScalar(defaultModel));
                editor.SetScalar(new[] { ModelKey, "base_url" }, BaseUrlScalar(baseUrl));
                editor.SetScalar(new[] { ModelKey, "api_mode" }, ApiModeScalar(mode));
                editor.RemoveKey(new[] { ModelKey, "api_key" });
                editor.RemoveKey(new[] { ModelKey, "context_length" });
                editor.Save(path);
            }
            catch (Exception ex)
            {
                return (false, $"Failed to write Hermes model to config.yaml: {ex.Message}");
            }

            // The config is saved before the key is stored. A store failure therefore returns an
            // error while the new model stays in config.yaml, and the message says so.
            if (!string.IsNullOrWhiteSpace(apiKey))
            {
                var prov = FindProvider(provider);
                // In this overload the provider check happens only when a key is given. A keyless
                // call with an unknown provider still writes the model block.
                if (prov == null)
                {
                    return (false, $"Provider '{provider}' is not in the curated list; cannot store its API key.");
                }
                var (ok, storeError) = StoreProviderKeyInSecretStore(
                    prov.Provider, apiKey.Trim(), resolveSecretStoreExe, runSecretStore);
                if (!ok)
                {
                    return (false, "Model written, but " + storeError);
                }
                // Light up Hermes image generation with the cheap OpenAI tier. Only when
                // the OpenAI key is actually in the store; only when image_gen isn't set,
                // so a user-tuned block survives re-apply. Best-effort, never fails the write.
                if (IsOpenAiProvider(provider))
                {
                    // This runs inside the same file lock and reloads the file that was just
                    // saved, so it sees this call's model block.
                    TrySeedOpenAiImageGen();
                }
            }

            return (true, null);
        }
    }

    /// <summary>
    /// Patch the <c>model:</c> block and, when <paramref name="apiKey"/> is non-empty, store
    /// the key in SecretStore at <c>providers/&lt;provider&gt;/apiKey</c>. The provider must be
    /// a Hermes catalog provider; an explicit <c>base_url</c> is always written, and the key's
    /// env var is mapped to its SecretStore path under <c>secrets</c>.
    /// </summary>
    public static (bool Ok, string? Error) SetModelAdvanced(
        string provider,
        string defaultModel,
        string? apiKey,
        string baseUrl,
        string? apiMode,
        string? apiKeyEnvVar = null) =>
        SetModelAdvanced(provider, defaultModel, apiKey, baseUrl, apiMode, apiKeyEnvVar,
            OpenClawMcpBridgeConfig.ResolveSecretStoreExePath, OpenClawMcpBridgeConfig.RunSecretStoreCommand);

    /// <summary>Patch the <c>model:</c> block advanced variant. Internal overload: injects SecretStore I/O.</summary>
    internal static (bool Ok, string? Error) SetModelAdvanced(
        string provider,
        string defaultModel,
        string? apiKey,
        string baseUrl,
        string? apiMode,
        string? apiKeyEnvVar,
        Func<string?> resolveSecretStoreExe, Func<string, string, (bool Ok, string Output)> runSecretStore)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(provider);
        ArgumentException.ThrowIfNullOrWhiteSpace(defaultModel);

        // Unlike SetModel, this overload rejects an unknown provider up front, before anything is
        // written.
        var catalog = AgentProviderCatalog.Find("hermes", provider);
        if (catalog == null)
        {
            return (false, $"Hermes does not support provider '{provider}'.");
        }

        if (catalog.NeedsBaseUrl && string.IsNullOrWhiteSpace(baseUrl))
        {
            return (false, $"Provider '{provider}' requires a base URL.");
        }

        // All writes and the SecretStore path use the catalog id rather than the caller's
        // spelling, so casing differences cannot create a second key path.
        var canonicalProvider = catalog.Id;
        // See SetModel: only gpt-5* OpenAI models get codex_responses.
        var mode = ResolveEffectiveApiMode(canonicalProvider, defaultModel, apiMode);
        // A caller-supplied env var overrides the catalog's. When neither exists, the secrets
        // mapping is left untouched.
        var resolvedEnvVar = string.IsNullOrWhiteSpace(apiKeyEnvVar)
            ? catalog.EnvVar
            : apiKeyEnvVar.Trim();

        lock (s_fileLock)
        {
            try
            {
                var path = ResolveConfigPath();
                var editor = HermesConfigYamlEditor.Load(path);
                editor.SetScalar(new[] { ModelKey, "provider" }, ProviderScalar(canonicalProvider));
                editor.SetScalar(new[] { ModelKey, "default" }, DefaultModelScalar(defaultModel));
                editor.SetScalar(new[] { ModelKey, "base_url" }, BaseUrlScalar(baseUrl));
                editor.SetScalar(new[] { ModelKey, "api_mode" }, ApiModeScalar(mode));
                // As in SetModel, a local model's api_key and context_length do not carry over.
                editor.RemoveKey(new[] { ModelKey, "api_key" });
                editor.RemoveKey(new[] { ModelKey, "context_length" });
                if (!string.IsNullOrWhiteSpace(resolvedEnvVar))
                {
                    // This maps the env var name to the SecretStore path, not to the key itself,
                    // so config.yaml never holds the secret. For example, OPENAI_API_KEY maps to
                    // providers/openai/apiKey.
                    editor.SetScalar(
                        new[] { "secrets", "norvano", "env", resolvedEnvVar },
                        new YamlScalarNode("providers/" + canonicalProvider + "/apiKey") { Style = ScalarStyle.Plain });
                }
                editor.Save(path);
            }
            catch (Exception ex)
            {
                return (false, $"Failed to write Hermes model to config.yaml: {ex.Message}");
            }

            // Image generation is not seeded on this path; only SetModel seeds it.
            if (!string.IsNullOrWhiteSpace(apiKey))
            {
                var (ok, storeError) = StoreProviderKeyInSecretStore(
                    canonicalProvider, apiKey.Trim(), resolveSecretStoreExe, runSecretStore);
                if (!ok)
                {
                    return (false, "Model written, but " + storeError);
                }
            }

            return (true, null);
        }
    }

    /// <summary>
    /// Point Hermes at a managed LOCAL model: <c>model.default</c> = the runtime's OpenAI
    /// model id, <c>base_url</c> = the runtime's OpenAI endpoint, <c>api_mode</c> =
    /// chat_completions, <c>api_key</c> = the given key or <see cref="LocalKeylessSentinel"/>,
    /// and <c>context_length</c> of at least <see cref="MinimumContextLength"/>. Uses the
    /// <see cref="LocalProvider"/> "custom" provider name.
    /// </summary>
    public static (bool Ok, string? Error) SetLocalModel(
        string modelId, string baseUrl, string? apiKeyLiteral, int? recommendedNumCtx)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modelId);
        ArgumentException.ThrowIfNullOrWhiteSpace(baseUrl);

        // Never below the minimum context length; a larger recommended value wins.
        var ctxInt = Math.Max(MinimumContextLength, recommendedNumCtx ?? 0);
        // A placeholder keeps api_key non-empty for a keyless local server. A supplied key is
        // written literally into config.yaml, not into the SecretStore.
        var key = string.IsNullOrWhiteSpace(apiKeyLiteral) ? LocalKeylessSentinel : apiKeyLiteral.Trim();

        lock (s_fileLock)
        {
            try
            {
                var path = ResolveConfigPath();
                var editor = HermesConfigYamlEditor.Load(path);
                editor.SetScalar(new[] { ModelKey, "provider" }, ProviderScalar(LocalProvider));
                editor.SetScalar(new[] { ModelKey, "default" }, DefaultModelScalar(modelId));
                editor.SetScalar(new[] { ModelKey, "base_url" }, BaseUrlScalar(baseUrl));
                editor.SetScalar(new[] { ModelKey, "api_mode" }, ApiModeScalar(DefaultApiMode));
                editor.SetScalar(new[] { ModelKey, "api_key" }, new YamlScalarNode(key) { Style = ScalarStyle.Plain });
                // ToString on an int uses the current culture, but ints carry no group separators,
                // so this yields plain digits.
                editor.SetScalar(new[] { ModelKey, "context_length" }, new YamlScalarNode(ctxInt.ToString()) { Style = ScalarStyle.Plain });
                editor.Save(path);
                return (true, null);
            }
            catch (Exception ex)
            {
                return (false, $"Failed to write Hermes local model to config.yaml: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Store <paramref name="apiKey"/> in the SecretStore at
    /// <c>providers/&lt;provider&gt;/apiKey</c> through the SecretStore <c>set</c> command.
    /// </summary>
    private static (bool Ok, string? Error) StoreProviderKeyInSecretStore(
        string provider, string apiKey,
        Func<string?> resolveSecretStoreExe,
        Func<string, string, (bool Ok, string Output)> runSecretStore)
    {
        var cred = "providers/" + provider + "/apiKey";
        var exe = resolveSecretStoreExe();
        if (exe == null)
        {
            return (false, "SecretStore is not available; cannot store the provider key.");
        }
        var (storeOk, storeOut) = runSecretStore(exe, "set " + cred + " " + apiKey);
        if (!storeOk)
        {
            return (false, "failed to store the provider key: " + storeOut);
        }
        return (true, null);
    }

    /// <summary>
    /// Whether <paramref name="provider"/> is a Hermes provider whose catalog id is OpenAI.
    /// Gates the Hermes <c>image_gen</c> seed.
    /// </summary>
    private static bool IsOpenAiProvider(string? provider) =>
        string.Equals(AgentProviderCatalog.Find("hermes", provider)?.CatalogId, OpenAiCatalogId,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when the provider + model combination requires Hermes'
    /// Responses API: OpenAI gpt-5-series models. Used by
    /// <see cref="SetModel"/> / <see cref="SetModelAdvanced"/> to stamp
    /// <c>codex_responses</c> as the mode regardless of what the caller passed.
    /// </summary>
    public static bool RequiresResponsesApi(string? provider, string? modelId) =>
        IsOpenAiProvider(provider) &&
        !string.IsNullOrWhiteSpace(modelId) &&
        modelId.TrimStart().StartsWith("gpt-5", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Seed <c>image_gen</c> (Hermes' cheap OpenAI image tier) only when the key is absent,
    /// so a user-tuned block survives re-apply. Best-effort, never fails the write.
    /// </summary>
    private static void TrySeedOpenAiImageGen()
    {
        try
        {
            var path = ResolveConfigPath();
            var editor = HermesConfigYamlEditor.Load(path);
            // This check is on the top-level key only, so any existing image_gen block, even an
            // empty or partial one, is left as the user set it.
            if (editor.ContainsKey(new[] { ImageGenKey }))
            {
                return;
            }
            var map = new YamlMappingNode();
            map.Add(new YamlScalarNode("provider"), new YamlScalarNode(OpenAiImageProvider) { Style = ScalarStyle.Plain });
            // Plain style makes the value the YAML boolean false rather than the string "false".
            map.Add(new YamlScalarNode("use_gateway"), new YamlScalarNode("false") { Style = ScalarStyle.Plain });
            map.Add(new YamlScalarNode(ModelKey), new YamlScalarNode(OpenAiImageModel) { Style = ScalarStyle.Plain });
            // The mapping is serialized to text and inserted as a block, so the rest of the file
            // keeps its layout.
            editor.UpsertMappingBlock(new[] { ImageGenKey }, HermesConfigYamlEditor.SerializeNode(map));
            editor.Save(path);
        }
        catch
        {
            // Best-effort seed; the model write already succeeded.
        }
    }

    /// <summary>Validate the API mode against Hermes' known modes; fallback = <see cref="DefaultApiMode"/>.</summary>
    private static string NormalizeApiMode(string? apiMode) =>
        string.IsNullOrWhiteSpace(apiMode) || !ValidApiModes.Contains(apiMode!)
            ? DefaultApiMode
            : apiMode!;

    /// <summary>
    /// Final api_mode NorvaNo stamps for <paramref name="provider"/> +
    /// <paramref name="modelId"/>. Combines the base mode the catalog or caller
    /// picked with <see cref="RequiresResponsesApi"/> so a gpt-5-* OpenAI model
    /// always lands on the Responses API even if the caller passed chat_completions.
    /// </summary>
    private static string ResolveEffectiveApiMode(string provider, string? modelId, string? requestedApiMode)
    {
        // The gpt-5 override comes first and beats any requested mode. For example, openai with
        // gpt-5-mini and chat_completions yields codex_responses.
        if (RequiresResponsesApi(provider, modelId))
        {
            return "codex_responses";
        }
        return NormalizeApiMode(requestedApiMode);
    }

    private static YamlScalarNode ProviderScalar(string provider) =>
        new(provider) { Style = ScalarStyle.Plain };

    /// <summary>Model id scalar, always double-quoted.</summary>
    private static YamlScalarNode DefaultModelScalar(string defaultModel) =>
        new(defaultModel) { Style = ScalarStyle.DoubleQuoted };

    private static YamlScalarNode BaseUrlScalar(string? baseUrl) =>
        new(baseUrl ?? string.Empty)
        {
            Style = string.IsNullOrEmpty(baseUrl) ? ScalarStyle.SingleQuoted : ScalarStyle.Plain
        };

    private static YamlScalarNode ApiModeScalar(string apiMode) =>
        new(apiMode) { Style = ScalarStyle.Plain };

    /// <summary>Resolve the <c>config.yaml</c> path (honoring <see cref="ConfigPathOverride"/>).</summary>
    private static string ResolveConfigPath() =>
        string.IsNullOrWhiteSpace(ConfigPathOverride)
            ? HermesHome.Resolve().ConfigYamlPath
            : ConfigPathOverride!;

    /// <summary>Read the file and parse it into a <see cref="YamlStream"/>. Empty/whitespace files return null.</summary>
    private static YamlStream? TryLoad(string path)
    {
        // ReadAllText throws for a missing or locked file. GetModelStatus checks existence first
        // and catches the rest.
        var raw = File.ReadAllText(path);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        var stream = new YamlStream();
        using var reader = new StringReader(raw);
        stream.Load(reader);
        // A stream made only of comments loads with zero documents and is treated like an empty
        // file.
        return stream.Documents.Count == 0 ? null : stream;
    }

    /// <summary>The mapping root of the first document, or null when absent / not a mapping.</summary>
    private static YamlMappingNode? RootMapping(YamlStream stream) =>
        stream.Documents.Count > 0
        && stream.Documents[0].RootNode is YamlMappingNode map
            ? map
            : null;

    /// <summary>Return the scalar value at <paramref name="key"/> within <paramref name="map"/>.</summary>
    private static string? ReadScalar(YamlMappingNode map, string key) =>
        TryGetChild(map, key, out _, out var node) && node is YamlScalarNode scalar
            ? scalar.Value
            : null;

    /// <summary>Case-sensitive child mapping key lookup. Returns the key node + value when found.</summary>
    private static bool TryGetChild(YamlMappingNode node, string key, out YamlScalarNode keyNode, out YamlNode? value)
    {
        // The scan is linear and returns the first match, so a duplicated key reads its first
        // occurrence. Non-scalar keys are ignored.
        foreach (var entry in node.Children)
        {
            if (entry.Key is YamlScalarNode k
                && string.Equals(k.Value, key, StringComparison.Ordinal))
            {
                keyNode = k;
                value = entry.Value;
                return true;
            }
        }
        // The null-forgiving value is only reached when the method returns false; callers must not
        // use keyNode then.
        keyNode = null!;
        value = null;
        return false;
    }
}
