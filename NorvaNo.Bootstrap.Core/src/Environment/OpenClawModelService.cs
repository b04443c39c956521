/*
 * Reads and edits the model and provider settings of the OpenClaw config as a JSON tree. The
 * setters check their arguments and then pass a mutation to Write, which runs it inside
 * OpenClawConfigManager.WriteFullConfigUnderLock. Inside that mutation, Obj creates any missing
 * parent objects and Allow puts each selected model on the allowlist. An API key goes to the
 * SecretStore first through a runner that can be swapped out, and only after that succeeds does
 * the provider entry get an exec SecretRef to it. GetModelStatus reads the file directly, outside
 * the write lock, and reports which providers still lack a key.
 */
using System.Text.Json.Nodes;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Model and provider settings in openclaw.json: the main model
/// (<c>agents.defaults.model.primary</c>), the model allowlist (<c>agents.defaults.models</c>)
/// and provider entries (<c>models.providers.&lt;id&gt;</c>) whose API key is a SecretRef into the
/// NorvaNo SecretStore (<c>providers/&lt;id&gt;/apiKey</c>). Every write goes through
/// <see cref="OpenClawConfigManager.WriteFullConfigUnderLock"/> (lock and pre-write snapshot).
/// </summary>
public static class OpenClawModelService
{
    /// <summary>
    /// For provider id "local" this yields "providers/local/apiKey". The same string is both the
    /// key StoreProviderSecret writes and the id inside the SecretRef, so the two always match.
    /// </summary>
    public static string ProviderSecretId(string providerId) => "providers/" + providerId + "/apiKey";

    /// <summary>Sets the main model (<c>provider/model</c>) and allows it.</summary>
    public static (bool Ok, string? Error) SetModel(string modelRef, OpenClawInstallMode mode)
    {
        // Only the presence of a slash is checked, so "a/b" passes while "gpt" or a blank string
        // is rejected before any write is attempted.
        if (string.IsNullOrWhiteSpace(modelRef) || !modelRef.Contains('/'))
            return (false, $"'{modelRef}' is not a provider/model id.");

        return Write(root =>
        {
            var defaults = Obj(Obj(root, "agents"), "defaults");
            // A non-object value here, such as the bare-string form GetModelStatus also accepts,
            // casts to null and is replaced below by a fresh object, which drops the old value.
            var model = defaults["model"] as JsonObject;
            if (model is null)
            {
                model = new JsonObject();
                defaults["model"] = model;
            }

            model["primary"] = modelRef;
            // This keeps the primary model on the allowlist as well.
            Allow(defaults, modelRef);
        }, "model:set", mode);
    }

    /// <summary>Adds the models to the allowlist (<c>agents.defaults.models</c>).</summary>
    public static (bool Ok, string? Error) RegisterModels(IEnumerable<string> modelRefs, OpenClawInstallMode mode)
    {
        // Blank entries are dropped silently. A single remaining entry without a slash then
        // rejects the whole batch, so nothing is partly written.
        var refs = modelRefs.Where(r => !string.IsNullOrWhiteSpace(r)).ToList();
        if (refs.Any(r => !r.Contains('/')))
            return (false, "Every model id must be provider/model.");
        // Empty or all-blank input succeeds without touching the config file.
        if (refs.Count == 0)
            return (true, null);

        return Write(root =>
        {
            var defaults = Obj(Obj(root, "agents"), "defaults");
            foreach (var r in refs)
                Allow(defaults, r);
        }, "model:register", mode);
    }

    /// <summary>
    /// Points the main model at a local OpenAI-compatible or Ollama server: writes the provider
    /// entry (base URL, API mode, the given key or placeholder) and selects the model.
    /// </summary>
    public static (bool Ok, string? Error) SetLocalMainModel(
        string providerId,
        string baseUrl,
        string api,
        string modelId,
        string apiKey,
        OpenClawInstallMode mode) =>
        WriteProviderAndModel(providerId, baseUrl, api, modelId, modelId, JsonValue.Create(apiKey), "model:local", mode);

    /// <summary>
    /// A provider the user adds by base URL. A given key is stored in the SecretStore and
    /// referenced; without one the entry carries no key.
    /// </summary>
    public static (bool Ok, string? Error) SetCustomProvider(
        string providerId,
        string? baseUrl,
        string api,
        string modelId,
        string modelName,
        string? apiKey,
        OpenClawInstallMode mode)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
            return (false, "A base URL is required for a custom provider.");

        // This stays null when no key is given, so WriteProviderAndModel leaves any apiKey already
        // in the entry as it is.
        JsonNode? keyNode = null;
        if (!string.IsNullOrWhiteSpace(apiKey))
        {
            // The secret is stored before the config write. A failed store writes nothing, but if
            // the later write fails, the stored secret remains.
            var (stored, error) = StoreProviderSecret(providerId, apiKey,
                OpenClawMcpBridgeConfig.ResolveSecretStoreExePath, OpenClawMcpBridgeConfig.RunSecretStoreCommand);
            if (!stored)
                return (false, error);
            keyNode = SecretRef(ProviderSecretId(providerId));
        }

        return WriteProviderAndModel(providerId, baseUrl, api, modelId, modelName, keyNode, "model:custom", mode);
    }

    /// <summary>Stores the key in the SecretStore and points the provider's apiKey at it.</summary>
    public static (bool Ok, string Error) SetApiKey(
        string providerId,
        string apiKey,
        OpenClawInstallMode mode,
        Func<string?>? resolveSecretStoreExe = null,
        Func<string?, string, (bool ok, string output)>? runSecretStore = null)
    {
        // The same resolver is handed to ApplyProviderSecretRef, so an injected resolver answers
        // both the store step and the reference step.
        var resolve = resolveSecretStoreExe ?? OpenClawMcpBridgeConfig.ResolveSecretStoreExePath;
        var (stored, storeError) = StoreProviderSecret(providerId, apiKey, resolve,
            runSecretStore ?? OpenClawMcpBridgeConfig.RunSecretStoreCommand);
        return stored
            ? ApplyProviderSecretRef(providerId, ProviderSecretId(providerId), mode, resolve)
            : (false, storeError);
    }

    /// <summary>Writes <c>providers/&lt;id&gt;/apiKey</c> into the SecretStore.</summary>
    public static (bool Ok, string Error) StoreProviderSecret(
        string providerId,
        string apiKey,
        Func<string?> resolveSecretStoreExe,
        Func<string?, string, (bool ok, string output)> runSecretStore)
    {
        if (string.IsNullOrWhiteSpace(providerId) || string.IsNullOrWhiteSpace(apiKey))
            return (false, "A provider id and an API key are required.");
        var exe = resolveSecretStoreExe();
        if (string.IsNullOrWhiteSpace(exe))
            return (false, "SecretStore executable not found; the API key was not stored.");

        // The key is trimmed before it is stored, and on failure the runner's output is appended
        // to the returned error.
        var (ok, output) = runSecretStore(exe, $"set {ProviderSecretId(providerId)} {apiKey.Trim()}");
        return ok ? (true, string.Empty) : (false, "Failed to store the API key: " + output);
    }

    /// <summary>
    /// Points <c>models.providers.&lt;id&gt;.apiKey</c> at <paramref name="secretId"/> through the
    /// norvano exec provider, which must resolve (the SecretStore is installed).
    /// </summary>
    public static (bool Ok, string Error) ApplyProviderSecretRef(
        string providerId,
        string secretId,
        OpenClawInstallMode mode,
        Func<string?>? resolveSecretStoreExe = null)
    {
        // The executable is checked again even after a successful store, because the exec
        // SecretRef can only resolve when it exists.
        if (string.IsNullOrWhiteSpace((resolveSecretStoreExe ?? OpenClawMcpBridgeConfig.ResolveSecretStoreExePath)()))
            return (false, "SecretStore executable not found; the provider key cannot be referenced.");

        var (ok, error) = Write(root =>
        {
            // Obj creates models, providers and the provider entry when they are absent, so a key
            // can be referenced for a provider with no other settings yet.
            var provider = Obj(Obj(Obj(root, "models"), "providers"), providerId);
            provider["apiKey"] = SecretRef(secretId);
        }, "model:key", mode);
        // Write gives a null error on success. It is mapped to an empty string to fit this
        // method's non-nullable Error.
        return (ok, error ?? string.Empty);
    }

    /// <summary>
    /// The main model and the providers of the main and fallback models that have no API key
    /// (neither in their provider entry nor a local keyless provider).
    /// </summary>
    public static OpenClawModelStatusResult GetModelStatus(OpenClawInstallMode mode, Action<string>? log = null)
    {
        var path = OpenClawConfigManager.FindConfigPath(mode);
        if (path is null)
        {
            log?.Invoke("OpenClaw config not found.");
            return new OpenClawModelStatusResult();
        }

        JsonObject? root;
        try
        {
            // If the top level is not an object, root is null. The null-conditional reads below
            // then give an empty result with no default model.
            root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or IOException)
        {
            log?.Invoke("OpenClaw config unreadable: " + ex.Message);
            return new OpenClawModelStatusResult();
        }

        var model = root?["agents"]?["defaults"]?["model"];
        // Both shapes are accepted: a bare "provider/model" string, or an object whose "primary"
        // holds it.
        var primary = model is JsonValue v && v.TryGetValue<string>(out var s) ? s : Str(model?["primary"]);
        var refs = new List<string>();
        if (!string.IsNullOrWhiteSpace(primary))
            refs.Add(primary);
        // Fallback entries that are not strings become null in Str and are removed by OfType.
        if (model?["fallbacks"] is JsonArray fallbacks)
            refs.AddRange(fallbacks.Select(Str).OfType<string>());

        // Refs without a slash are skipped, and each ref is cut to its provider prefix. For
        // example, "Acme/m1" and "acme/m2" collapse to the single provider "Acme", because
        // Distinct ignores case and keeps the first one seen.
        var missing = refs
            .Where(r => r.Contains('/'))
            .Select(r => r[..r.IndexOf('/')])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(p => root?["models"]?["providers"]?[p]?["apiKey"] is null && !IsKeyless(p))
            .ToList();
        return new OpenClawModelStatusResult { DefaultModel = primary, MissingProviders = missing };
    }

    public static Task<IReadOnlyList<KnownProviderEntry>> GetKnownProvidersAsync() =>
        Task.FromResult(ModelCatalog.GetProviders());

    // Local servers take no key.
    private static bool IsKeyless(string providerId) =>
        providerId is "ollama" or "lmstudio" or "localfastpath";

    /// <summary>
    /// Shared by the local and custom setters: it writes the provider entry, adds the model to it,
    /// makes the model primary and allows it, all in one locked write.
    /// </summary>
    private static (bool Ok, string? Error) WriteProviderAndModel(
        string providerId,
        string? baseUrl,
        string api,
        string modelId,
        string modelName,
        JsonNode? apiKey,
        string trigger,
        OpenClawInstallMode mode)
    {
        if (string.IsNullOrWhiteSpace(providerId) || string.IsNullOrWhiteSpace(modelId))
            return (false, "A provider id and a model id are required.");

        return Write(root =>
        {
            var provider = Obj(Obj(Obj(root, "models"), "providers"), providerId);
            // baseUrl and api are overwritten on every call, unlike apiKey and the model list.
            provider["baseUrl"] = baseUrl;
            provider["api"] = api;
            if (apiKey is not null)
                provider["apiKey"] = apiKey.DeepClone();
            var models = provider["models"] as JsonArray ?? new JsonArray();
            // A model is appended only when no entry has the same id, so the name of an existing
            // entry is kept. With [{id:"m1",name:"Old"}], a call for m1 named "New" leaves "Old".
            if (!models.Any(m => Str(m?["id"]) == modelId))
                models.Add(new JsonObject { ["id"] = modelId, ["name"] = modelName });
            provider["models"] = models;

            var defaults = Obj(Obj(root, "agents"), "defaults");
            // For provider "local" and model "m1", this ref is "local/m1".
            var modelRef = providerId + "/" + modelId;
            if (defaults["model"] is not JsonObject model)
            {
                model = new JsonObject();
                defaults["model"] = model;
            }

            model["primary"] = modelRef;
            Allow(defaults, modelRef);
        }, trigger, mode);
    }

    /// <summary>
    /// Adapts an in-place mutation to the manager's function, which must return the root to write.
    /// The mutation runs inside the locked write.
    /// </summary>
    private static (bool Ok, string? Error) Write(Action<JsonObject> mutate, string trigger, OpenClawInstallMode mode)
    {
        var (ok, error) = OpenClawConfigManager.WriteFullConfigUnderLock(root =>
        {
            mutate(root);
            return root;
        }, trigger, mode);
        // A failed write with no reason gets a generic message, and success always returns a null
        // error.
        return (ok, ok ? null : error ?? "The OpenClaw config was not written.");
    }

    /// <summary>
    /// A new object is built on each call, so every reference gets its own node to attach.
    /// </summary>
    private static JsonObject SecretRef(string secretId) => new()
    {
        ["source"] = "exec",
        ["provider"] = OpenClawMcpBridgeConfig.ProviderName,
        ["id"] = secretId,
    };

    private static void Allow(JsonObject defaults, string modelRef)
    {
        var allowed = Obj(defaults, "models");
        // An existing per-model object is kept unchanged. Only an absent entry or a JSON null gets
        // a new empty object.
        if (allowed[modelRef] is null)
            allowed[modelRef] = new JsonObject();
    }

    private static JsonObject Obj(JsonObject parent, string key)
    {
        // Any non-object value at the key, such as a string or an array, is overwritten with an
        // empty object.
        if (parent[key] is JsonObject existing)
            return existing;
        var created = new JsonObject();
        parent[key] = created;
        return created;
    }

    /// <summary>
    /// Numbers, booleans, objects and arrays give null here rather than their text.
    /// </summary>
    private static string? Str(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var s) ? s : null;
}
