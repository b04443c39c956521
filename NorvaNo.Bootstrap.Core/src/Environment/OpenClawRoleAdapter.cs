/*
 * Maps abstract model roles onto keys in a JSON agent config file, and reports, writes or removes
 * the values at those keys. Probing goes through LoadConfigRoot, which yields null for a missing,
 * blank or unparseable file, and then through Navigate, which walks a key path. Subagent and Image
 * writes and clears go through MutateConfig: it loads the file or starts from an empty object,
 * runs a mutation delegate, and rewrites the whole file. Main-role writes are handed to
 * OpenClawModelService together with the two secret-store delegates held in fields. Every call
 * reads the file again, so no config state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorvaNo.Bootstrap.Core.Environment
{
    /// <summary>
    /// The <see cref="IModelRoleAdapter"/> for OpenClaw:
    ///
    ///  - Main (agents.defaults.model.primary) is expressible and hot; it is
    ///    applied via the restart-heartbeat, no gateway restart.
    ///  - Fallback (agents.defaults.model.fallbacks) is expressible as an
    ///    ordered list; its write belongs to the tier-routing reconciler.
    ///  - Subagent (agents.defaults.subagents.model) and Image
    ///    (agents.defaults.imageGenerationModel) are live scalar keys.
    ///  - Background is not expressible: there is no first-class cheap
    ///    chat-aux key.
    ///
    /// Config I/O uses the find-path / create-default semantics of
    /// <see cref="OpenClawConfigManager"/>.
    /// </summary>
    public sealed class OpenClawRoleAdapter : IModelRoleAdapter
    {
        /// <summary>
        /// Passed to every config-path lookup and model-service call, so reads and writes by one
        /// instance target the same config file.
        /// </summary>
        private readonly OpenClawInstallMode _mode;
        /// <summary>
        /// Never invoked here; ApplyMainRole hands it to SetApiKey and ApplyProviderSecretRef.
        /// </summary>
        private readonly Func<string> _resolveSecretStoreExe;
        /// <summary>
        /// Only SetApiKey receives this runner; the SecretRef path in ApplyMainRole is given the
        /// resolver alone.
        /// </summary>
        private readonly Func<string, string, (bool ok, string message)> _runSecretStore;

        /// <summary>
        /// Wires both delegates to the static helpers on OpenClawMcpBridgeConfig, with Unknown as
        /// the install mode when none is given.
        /// </summary>
        public OpenClawRoleAdapter(OpenClawInstallMode mode = OpenClawInstallMode.Unknown)
            : this(mode,
                OpenClawMcpBridgeConfig.ResolveSecretStoreExePath,
                OpenClawMcpBridgeConfig.RunSecretStoreCommand)
        {
        }

        /// <summary>Full-control ctor for tests and non-default platforms.</summary>
        internal OpenClawRoleAdapter(
            OpenClawInstallMode mode,
            Func<string> resolveSecretStoreExe,
            Func<string, string, (bool ok, string message)> runSecretStore)
        {
            _mode = mode;
            _resolveSecretStoreExe = resolveSecretStoreExe;
            _runSecretStore = runSecretStore;
        }

        /// <summary>
        /// Reported back in NotExpressible results from ApplyRole.
        /// </summary>
        public string AgentId => "openclaw";

        /// <summary>
        /// GetRoleAssignments and ApplyRole consult only Expressible here, and probes copy Tier and
        /// Note. The key paths actually read and written are spelled out again in ReadRoleRefs,
        /// ApplyRole and ClearRole, so editing a KeyPath string does not move any read or write.
        /// </summary>
        public IReadOnlyDictionary<ModelRole, NativeRoleKey> RoleKeys { get; } =
            new Dictionary<ModelRole, NativeRoleKey>
            {
                [ModelRole.Main] = new NativeRoleKey
                {
                    Role = ModelRole.Main,
                    Expressible = true,
                    KeyPath = "agents.defaults.model.primary",
                    Tier = ReloadTier.Hot,
                    Note = "provider/model string; applied via restart-heartbeat (no gateway restart)."
                },
                [ModelRole.Fallback] = new NativeRoleKey
                {
                    Role = ModelRole.Fallback,
                    Expressible = true,
                    KeyPath = "agents.defaults.model.fallbacks",
                    Tier = ReloadTier.Hot,
                    Note = "ordered array of provider/model strings."
                },
                [ModelRole.Subagent] = new NativeRoleKey
                {
                    Role = ModelRole.Subagent,
                    Expressible = true,
                    KeyPath = "agents.defaults.subagents.model",
                    Tier = ReloadTier.Live,
                    Note = "scalar provider/model; the .model.primary/.fallbacks nested form is code_only."
                },
                [ModelRole.Image] = new NativeRoleKey
                {
                    Role = ModelRole.Image,
                    Expressible = true,
                    KeyPath = "agents.defaults.imageGenerationModel",
                    Tier = ReloadTier.Live,
                    Note = "image generation; string or {primary,fallbacks}. (imageModel is the vision-input key.)"
                },
                [ModelRole.Background] = new NativeRoleKey
                {
                    Role = ModelRole.Background,
                    Expressible = false,
                    KeyPath = null,
                    Tier = ReloadTier.Live,
                    Note = "No first-class cheap chat-aux key. tools.media.* is media-understanding, " +
                           "not routing; cheap work maps to the subagents/heartbeat family (Stage 3 decision)."
                },
            };

        // ── Probing ─────────────────────────────────────────────────────

        public IReadOnlyList<RoleAssignmentState> GetRoleAssignments()
        {
            // A null root stands for a missing, blank or non-object file. Every role is then
            // reported as unassigned with no refs, rather than as an error.
            JsonObject? root = LoadConfigRoot();
            var states = new List<RoleAssignmentState>();
            // Background is left out by this explicit list and would also fail the Expressible
            // check below.
            foreach (var role in new[] { ModelRole.Main, ModelRole.Fallback, ModelRole.Subagent, ModelRole.Image })
            {
                if (!RoleKeys.TryGetValue(role, out var key) || !key.Expressible)
                    continue;
                // For example, a fallbacks array of three valid strings gives IsAssigned true and
                // those three refs in file order.
                var refs = root == null ? Array.Empty<string>() : ReadRoleRefs(root, role);
                states.Add(new RoleAssignmentState
                {
                    Role = role,
                    Expressible = true,
                    IsAssigned = refs.Count > 0,
                    ModelRefs = refs,
                    Tier = key.Tier,
                    Note = key.Note
                });
            }
            // Background is not expressible and is omitted here.
            return states;
        }

        /// <summary>
        /// Main and Subagent give at most one ref, and they only reject a zero-length string. A
        /// primary of "  " therefore yields a one-element list, while Image and Fallback drop
        /// whitespace-only values.
        /// </summary>
        private static IReadOnlyList<string> ReadRoleRefs(JsonObject root, ModelRole role) => role switch
        {
            ModelRole.Main => ReadModelPrimary(root) is { Length: > 0 } primary
                ? new[] { primary } : Array.Empty<string>(),
            ModelRole.Fallback => ReadModelFallbacks(root),
            ModelRole.Subagent => ReadScalarRef(root, "agents", "defaults", "subagents", "model") is { Length: > 0 } sub
                ? new[] { sub } : Array.Empty<string>(),
            ModelRole.Image => ReadImageGenerationRefs(root),
            _ => Array.Empty<string>(),
        };

        /// <summary>
        /// "model" is either a provider/model string or a
        /// {primary, fallbacks} object.
        /// </summary>
        private static string? ReadModelPrimary(JsonObject root)
        {
            // A string model of "p1/m2" and an object model of {"primary":"p1/m2"} both return
            // "p1/m2". A number, an array or an object without a string primary returns null,
            // because TryGetValue<string> fails on non-string values.
            var node = Navigate(root, "agents", "defaults", "model");
            return node switch
            {
                JsonValue v when v.TryGetValue<string>(out var s) => s,
                JsonObject o when o["primary"] is JsonValue pv && pv.TryGetValue<string>(out var p) => p,
                _ => null,
            };
        }

        private static IReadOnlyList<string> ReadModelFallbacks(JsonObject root)
        {
            // Fallbacks are read only when model is in object form; the plain string form has no
            // fallback list.
            if (Navigate(root, "agents", "defaults", "model") is JsonObject o &&
                o["fallbacks"] is JsonArray arr)
            {
                var refs = new List<string>();
                // Non-string elements and blank strings are dropped and order is kept. For
                // example, ["a/x", 3, "", "b/y"] gives ["a/x", "b/y"].
                refs.AddRange(arr.OfType<JsonValue>()
                    .Select(v => v.TryGetValue<string>(out var s) ? s : null)
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Select(s => s!));
                return refs;
            }
            return Array.Empty<string>();
        }

        /// <summary>string form, or {primary, fallbacks} (primary head).</summary>
        private static IReadOnlyList<string> ReadImageGenerationRefs(JsonObject root)
        {
            // Only the primary head is reported; any fallbacks inside the object form are not
            // read.
            var node = Navigate(root, "agents", "defaults", "imageGenerationModel");
            switch (node)
            {
                // A blank string here counts as unassigned, so the role reads as empty.
                case JsonValue v when v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s):
                    return new[] { s };
                case JsonObject o when o["primary"] is JsonValue pv &&
                                        pv.TryGetValue<string>(out var p) && !string.IsNullOrWhiteSpace(p):
                    return new[] { p };
                default:
                    return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Used for Subagent. An object at subagents.model is not a JsonValue, so the nested form
        /// returns null and the role reads as unassigned.
        /// </summary>
        private static string? ReadScalarRef(JsonObject root, params string[] path) =>
            Navigate(root, path) is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

        /// <summary>
        /// Returns null as soon as a step reaches a non-object, such as agents.defaults being an
        /// array, or when a key is absent. The final node may be of any kind, and callers check its
        /// type.
        /// </summary>
        private static JsonNode? Navigate(JsonObject root, params string[] path)
        {
            JsonNode? node = root;
            foreach (var key in path)
            {
                if (node is not JsonObject obj)
                    return null;
                node = obj[key];
            }
            return node;
        }

        private JsonObject? LoadConfigRoot()
        {
            // The path is looked up on every probe, so edits made to the file between calls are
            // picked up.
            var path = OpenClawConfigManager.FindConfigPath(_mode);
            if (path == null || !File.Exists(path))
                return null;
            try
            {
                var raw = File.ReadAllText(path);
                // A whitespace-only file is treated like a missing one. A root that parses to an
                // array or scalar fails the cast and also yields null.
                return string.IsNullOrWhiteSpace(raw)
                    ? null
                    : JsonNode.Parse(raw) as JsonObject;
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                // Only JSON, IO and access errors are turned into "no config"; any other exception
                // propagates to the caller.
                return null;
            }
        }

        // ── Main-role API probe writes ──────────────────────────────────

        /// <summary>
        /// Applies the main model per provider: local ollama / localfastpath
        /// endpoints, or set-model followed by either the supplied API key or
        /// the provider's SecretRef.
        /// </summary>
        public RoleApplyResult ApplyMainRole(MainRoleRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);

            // Provider ids are compared with ordinal, case-sensitive equality, so "Ollama" takes
            // the generic path below.
            if (request.ProviderId == "ollama")
            {
                // The base URL comes from the local supervisor and request.ApiKey is ignored for
                // this provider.
                var (ok, err) = OpenClawModelService.SetLocalMainModel("ollama", LocalModels.OllamaSupervisor.BaseUrl, "ollama", request.ModelId, "ollama-local", _mode);
                return LocalResult(ok, err, request.ModelId);
            }
            if (request.ProviderId == "localfastpath")
            {
                // Checked before any write, so a missing endpoint leaves the config untouched.
                if (string.IsNullOrEmpty(request.OwnEndpointUrl))
                    return RoleApplyResult.Fail("The local endpoint is not configured.");
                // The key argument is the literal text "${LOCALFASTPATH_API_KEY}", not the
                // request's ApiKey.
                var (ok, err) = OpenClawModelService.SetLocalMainModel("localfastpath", request.OwnEndpointUrl, "openai-completions", request.ModelId, "${LOCALFASTPATH_API_KEY}", _mode);
                return LocalResult(ok, err, request.ModelId);
            }

            // The ref is provider and model joined by a slash, e.g. provider "p1" and model "m2"
            // give "p1/m2". If this step fails, no key step runs and a null error becomes
            // "Failed".
            var (setOk, setErr) = OpenClawModelService.SetModel(request.ProviderId + "/" + request.ModelId, _mode);
            if (!setOk)
                return RoleApplyResult.Fail(setErr ?? "Failed");

            if (!string.IsNullOrWhiteSpace(request.ApiKey))
            {
                // If storing the key fails, the model set in the previous step stays written and
                // the result is a failure.
                var (keyOk, keyErr) = OpenClawModelService.SetApiKey(request.ProviderId, request.ApiKey, _mode, _resolveSecretStoreExe, _runSecretStore);
                if (!keyOk)
                    return RoleApplyResult.Fail(keyErr);
                return RoleApplyResult.Ok($"Model '{request.ModelId}' configured with {request.ProviderId} API key.");
            }

            // With no key supplied, the provider is pointed at a reference path such as
            // "providers/p1/apiKey". Only the resolver is passed here, not the runner.
            var (seedOk, seedErr) = OpenClawModelService.ApplyProviderSecretRef(request.ProviderId, "providers/" + request.ProviderId + "/apiKey", _mode, _resolveSecretStoreExe);
            if (!seedOk)
                return RoleApplyResult.Fail(seedErr);
            return RoleApplyResult.Ok($"Model '{request.ModelId}' set for {request.ProviderId}.");
        }

        // ── Materialize / clear. Subagent = subagents.model scalar,
        //    Image = imageGenerationModel scalar. ──

        public RoleApplyResult ApplyRole(RoleAssignment assignment)
        {
            ArgumentNullException.ThrowIfNull(assignment);
            // Main needs the per-provider handling in ApplyMainRole, which takes a MainRoleRequest
            // rather than a model list.
            if (assignment.Role == ModelRole.Main)
                return RoleApplyResult.Fail("Use ApplyMainRole for the Main role.");
            // The tier-routing reconciler owns the Fallback write; the
            // role adapter must not also write that path.
            if (assignment.Role == ModelRole.Fallback)
                return RoleApplyResult.Fail(
                    "The Fallback chain is written by the tier-routing reconciler, not the role adapter.");
            // Background, and any role missing from RoleKeys, ends here as NotExpressible.
            if (!RoleKeys.TryGetValue(assignment.Role, out var key) || !key.Expressible)
                return RoleApplyResult.NotExpressible(assignment.Role, AgentId);
            // Only the first model is used below because both keys are scalar; any later entries
            // are ignored.
            if (assignment.OrderedModels.Count == 0)
                return RoleApplyResult.Fail(
                    $"No models supplied for the {assignment.Role} role.");

            switch (assignment.Role)
            {
                // Writes the string form, which replaces any existing object at that key.
                case ModelRole.Subagent:
                    return WriteScalar(
                        new[] { "agents", "defaults", "subagents", "model" },
                        Ref(assignment.OrderedModels[0]));

                case ModelRole.Image:
                    return WriteScalar(
                        new[] { "agents", "defaults", "imageGenerationModel" },
                        Ref(assignment.OrderedModels[0]));

                // Reached only by an expressible role other than the two handled above.
                default:
                    return RoleApplyResult.NotExpressible(assignment.Role, AgentId);
            }
        }

        public RoleApplyResult ClearRole(ModelRole role)
        {
            // Main, Fallback and Background get no path, so they are refused here.
            string[]? path = role switch
            {
                ModelRole.Subagent => new[] { "agents", "defaults", "subagents", "model" },
                ModelRole.Image => new[] { "agents", "defaults", "imageGenerationModel" },
                _ => null,
            };
            if (path == null)
                return RoleApplyResult.Fail($"The {role} role cannot be cleared through the role adapter.");
            // Removing a key that is already absent still rewrites the file and reports success.
            return RemoveKey(path);
        }

        /// <summary>Navigate to the parent object and drop the leaf key.</summary>
        private RoleApplyResult RemoveKey(string[] path)
        {
            return MutateConfig(root =>
            {
                JsonObject parent = root;
                // Stops at the first missing or non-object step without creating anything. Parent
                // objects emptied by the removal are left in place.
                for (int i = 0; i < path.Length - 1; i++)
                {
                    if (parent[path[i]] is not JsonObject next)
                        return; // path absent; nothing to remove
                    parent = next;
                }
                parent.Remove(path[^1]);
            });
        }

        /// <summary>Navigate/create intermediate objects; set the leaf scalar.</summary>
        private RoleApplyResult WriteScalar(string[] path, string value)
        {
            return MutateConfig(root =>
            {
                JsonObject parent = root;
                // GetOrCreateObject overwrites a non-object step; for example, "subagents": "x"
                // becomes {} and the string is lost.
                for (int i = 0; i < path.Length - 1; i++)
                    parent = GetOrCreateObject(parent, path[i]);
                parent[path[^1]] = value;
            });
        }

        /// <summary>
        /// Load-or-default the config, apply <paramref name="mutate"/>, write
        /// back; an empty or missing file starts from an empty object.
        /// </summary>
        private RoleApplyResult MutateConfig(Action<JsonObject> mutate)
        {
            // When no existing config is found, the default path is used and its directory is
            // created so the write can succeed.
            var path = OpenClawConfigManager.FindConfigPath(_mode);
            if (path == null || !File.Exists(path))
            {
                path = OpenClawConfigManager.GetDefaultConfigPath(_mode);
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
            }
            try
            {
                JsonObject root;
                // Checked again because the default path may already hold a file.
                if (File.Exists(path))
                {
                    var raw = File.ReadAllText(path);
                    // A non-object root throws and is caught below as a failure, so a file of some
                    // other shape is not overwritten.
                    root = string.IsNullOrWhiteSpace(raw)
                        ? new JsonObject()
                        : JsonNode.Parse(raw) as JsonObject
                          ?? throw new JsonException("Config file root is not a JSON object.");
                }
                else
                {
                    root = new JsonObject();
                }
                // The whole document is reserialized with indentation, so the file's original
                // layout is not preserved.
                mutate(root);
                File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                return RoleApplyResult.Ok();
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                // Only JSON, IO and access errors become a failed result; any other exception
                // propagates.
                return RoleApplyResult.Fail("Failed to write role to config: " + ex.Message);
            }
        }

        /// <summary>
        /// Joins the ids with a slash without checking either part.
        /// </summary>
        private static string Ref(AvailableModel model) => model.ProviderId + "/" + model.ModelId;

        /// <summary>
        /// Returns an existing object as is; any other value at the key, including null, is
        /// replaced by a new empty object.
        /// </summary>
        private static JsonObject GetOrCreateObject(JsonObject parent, string key)
        {
            if (parent[key] is JsonObject existing)
                return existing;
            var created = new JsonObject();
            parent[key] = created;
            return created;
        }

        /// <summary>
        /// A null error becomes the generic "Failed" message, matching the SetModel failure path.
        /// </summary>
        private static RoleApplyResult LocalResult(bool ok, string? error, string modelId) =>
            ok ? RoleApplyResult.Ok("Local model '" + modelId + "' configured.") : RoleApplyResult.Fail(error ?? "Failed");
    }
}
