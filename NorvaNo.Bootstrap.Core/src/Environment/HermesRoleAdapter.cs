/*
 * Reads and writes Hermes model roles in config.yaml. Reads reload the file through LoadRoot on
 * every call; Resolve walks a key path and the PairRef overloads turn a section's provider and
 * model scalars into one "provider/model" ref. Main is written through HermesModelService, while
 * Subagent and Image go as SetScalar or RemoveKey edits through Save into
 * HermesConfigManager.ApplyStructuredEdits. ScalarPrefix maps only Subagent and Image to a key
 * prefix, so ApplyRole and ClearRole refuse every other role.
 */
using System.Text.Json.Nodes;
using NorvaNo.Bootstrap.Core.Agents;
using NorvaNo.Bootstrap.Core.Integrations;
using YamlDotNet.RepresentationModel;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// The <see cref="IModelRoleAdapter"/> for Hermes (<c>~/.hermes/config.yaml</c>):
///
///  - Main (model.provider + model.default) goes through <see cref="HermesModelService"/>.
///  - Fallback (fallback_providers) is written by the failover tuner and Background
///    (auxiliary.&lt;task&gt;) by the auxiliary-model tuner; both are only read here.
///  - Subagent (delegation.provider/model) and Image (auxiliary.vision.provider/model) are
///    scalar keys written through <see cref="HermesConfigManager.ApplyStructuredEdits"/>.
///
/// Hermes reads config.yaml when it starts, so every change needs a Hermes restart.
/// </summary>
public sealed class HermesRoleAdapter : IModelRoleAdapter
{
    /// <summary>
    /// Base URL given to SetLocalModel when the Main provider is "ollama"; "localfastpath" takes
    /// its URL from the request instead.
    /// </summary>
    private const string LocalOllamaBaseUrl = "http://127.0.0.1:11434/v1";

    public string AgentId => "hermes";

    /// <summary>
    /// The Background path names the whole auxiliary section rather than one scalar, because that
    /// role spans several tasks.
    /// </summary>
    public IReadOnlyDictionary<ModelRole, NativeRoleKey> RoleKeys { get; } = new Dictionary<ModelRole, NativeRoleKey>
    {
        [ModelRole.Main] = Key(ModelRole.Main, "model.default", "provider in model.provider, model id in model.default."),
        [ModelRole.Fallback] = Key(ModelRole.Fallback, HermesFailoverTuner.MainChainKey, "ordered list of {provider, model}; written by the failover tuner."),
        [ModelRole.Subagent] = Key(ModelRole.Subagent, "delegation.model", "delegated sub-agent runs; provider in delegation.provider."),
        [ModelRole.Image] = Key(ModelRole.Image, "auxiliary.vision.model", "the vision auxiliary task."),
        [ModelRole.Background] = Key(ModelRole.Background, "auxiliary", "the non-vision auxiliary tasks; written by the auxiliary-model tuner."),
    };

    public IReadOnlyList<RoleAssignmentState> GetRoleAssignments()
    {
        // The root is loaded once and shared by every role. A missing or unreadable file gives
        // null, so every role reads as unassigned.
        var root = LoadRoot();
        // Background reports the first non-vision task, in registry order, whose auxiliary.<task>
        // section names a model. For example, with tasks a then b where only b has a model, the
        // ref comes from auxiliary.b.
        var firstBackgroundTask = HermesAuxTaskRegistry.Default
            .Where(t => !t.RequiresVision)
            .Select(t => PairRef(root, "auxiliary", t.Key))
            .FirstOrDefault(r => r is not null);

        return RoleKeys.Values.Select(key =>
        {
            // Fallback yields one ref per mapping entry of fallback_providers that has a model,
            // and drops other entries; a missing or non-sequence value gives an empty list. Every
            // other role yields zero or one ref.
            IReadOnlyList<string> refs = key.Role switch
            {
                ModelRole.Main => Single(PairRef(root, "model", "default", providerKey: "provider")),
                ModelRole.Fallback => root is null || Resolve(root, "fallback_providers") is not YamlSequenceNode chain
                    ? []
                    : chain.Children.OfType<YamlMappingNode>().Select(e => PairRef(e)).OfType<string>().ToList(),
                ModelRole.Subagent => Single(PairRef(root, "delegation")),
                ModelRole.Image => Single(PairRef(root, "auxiliary", "vision")),
                _ => Single(firstBackgroundTask),
            };
            return new RoleAssignmentState
            {
                Role = key.Role,
                Expressible = true,
                IsAssigned = refs.Count > 0,
                ModelRefs = refs,
                Tier = key.Tier,
                Note = key.Note,
            };
        }).ToList();
    }

    public RoleApplyResult ApplyMainRole(MainRoleRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // When "localfastpath" has a null or empty endpoint, the call fails without reaching the
        // service. Any provider other than the two local ones goes to SetModel with the request's
        // API key.
        var (ok, error) = request.ProviderId switch
        {
            "ollama" => HermesModelService.SetLocalModel(request.ModelId, LocalOllamaBaseUrl, null, request.RecommendedNumCtx),
            "localfastpath" when string.IsNullOrEmpty(request.OwnEndpointUrl) => (false, "The local endpoint is not configured."),
            "localfastpath" => HermesModelService.SetLocalModel(request.ModelId, request.OwnEndpointUrl!, null, request.RecommendedNumCtx),
            _ => HermesModelService.SetModel(request.ProviderId, request.ModelId, request.ApiKey),
        };
        return ok
            ? RoleApplyResult.Ok($"Model '{request.ModelId}' set for {request.ProviderId}. Restart Hermes to apply.", requiresRestart: true)
            : RoleApplyResult.Fail(error ?? "Failed to write the Hermes model.");
    }

    public RoleApplyResult ApplyRole(RoleAssignment assignment)
    {
        ArgumentNullException.ThrowIfNull(assignment);
        // Roles without a prefix fail before any file access.
        if (ScalarPrefix(assignment.Role) is not { } prefix)
            return RoleApplyResult.Fail($"The Hermes {assignment.Role} role is not written by the role adapter.");
        if (assignment.OrderedModels.Count == 0)
            return RoleApplyResult.Fail($"No models supplied for the {assignment.Role} role.");

        // Only the first model is written, because each of these sections holds one provider and
        // one model; later entries are ignored.
        var model = assignment.OrderedModels[0];
        // Both scalars go in one call. For example, Image with provider p and model m sets
        // auxiliary.vision.provider to p and auxiliary.vision.model to m.
        return Save(
        [
            new HermesStructuredEdit(prefix + ".provider", HermesEditKind.SetScalar, JsonValue.Create(model.ProviderId)),
            new HermesStructuredEdit(prefix + ".model", HermesEditKind.SetScalar, JsonValue.Create(model.ModelId)),
        ], $"{assignment.Role} model saved. Restart Hermes to apply.");
    }

    /// <summary>
    /// Both keys are removed rather than blanked, so PairRef finds no model and the role reads as
    /// unassigned afterwards.
    /// </summary>
    public RoleApplyResult ClearRole(ModelRole role)
    {
        if (ScalarPrefix(role) is not { } prefix)
            return RoleApplyResult.Fail($"The {role} role cannot be cleared through the role adapter.");
        return Save(
        [
            new HermesStructuredEdit(prefix + ".provider", HermesEditKind.RemoveKey),
            new HermesStructuredEdit(prefix + ".model", HermesEditKind.RemoveKey),
        ], $"{role} model cleared. It now inherits the Main model.");
    }

    private static string? ScalarPrefix(ModelRole role) => role switch
    {
        ModelRole.Subagent => "delegation",
        ModelRole.Image => "auxiliary.vision",
        _ => null,
    };

    private static RoleApplyResult Save(IReadOnlyList<HermesStructuredEdit> edits, string message)
    {
        var result = HermesConfigManager.ApplyStructuredEdits(edits, OpenClawService.GetDefaultGatewayUrl());
        return result.Saved
            ? RoleApplyResult.Ok(message, requiresRestart: true)
            : RoleApplyResult.Fail(result.Error ?? "Failed to write config.yaml.");
    }

    private static NativeRoleKey Key(ModelRole role, string path, string note) =>
        new() { Role = role, Expressible = true, KeyPath = path, Tier = ReloadTier.Live, Note = note };

    private static IReadOnlyList<string> Single(string? reference) => reference is null ? [] : [reference];

    /// <summary>"provider/model" of the mapping at <paramref name="path"/>; the model alone when no provider is set.</summary>
    private static string? PairRef(YamlMappingNode? root, params string[] path) =>
        PairRef(root, path, "model", "provider");

    private static string? PairRef(YamlMappingNode? root, string section, string modelKey, string providerKey) =>
        PairRef(root, [section], modelKey, providerKey);

    /// <summary>
    /// Returns null when the path is missing, is not a mapping, or holds a blank model. A blank
    /// provider gives the bare model: provider p with model m gives "p/m", while m alone gives "m".
    /// </summary>
    private static string? PairRef(YamlMappingNode? root, string[] path, string modelKey, string providerKey)
    {
        if (root is null || Resolve(root, path) is not YamlMappingNode map)
            return null;
        var model = Scalar(map, modelKey);
        if (string.IsNullOrWhiteSpace(model))
            return null;
        var provider = Scalar(map, providerKey);
        return string.IsNullOrWhiteSpace(provider) ? model : provider + "/" + model;
    }

    /// <summary>
    /// A key whose value is a mapping or sequence rather than a scalar reads as null.
    /// </summary>
    private static string? Scalar(YamlMappingNode map, string key) =>
        map.Children.TryGetValue(new YamlScalarNode(key), out var node) && node is YamlScalarNode scalar ? scalar.Value : null;

    /// <summary>
    /// Once a segment is missing or lands on a non-mapping, the rest of the walk stays null. An
    /// empty path returns the root itself, which is how a fallback entry is read as its own
    /// section.
    /// </summary>
    private static YamlNode? Resolve(YamlMappingNode root, params string[] path)
    {
        YamlNode? current = root;
        foreach (var segment in path)
            current = current is YamlMappingNode map && map.Children.TryGetValue(new YamlScalarNode(segment), out var child) ? child : null;
        return current;
    }

    /// <summary>
    /// Only the first YAML document is read, and it must have a mapping root. An empty stream, a
    /// non-mapping root, or an I/O, permission or parse error all read as no config.
    /// </summary>
    private static YamlMappingNode? LoadRoot()
    {
        try
        {
            var path = HermesMcpConfigWriter.ResolvedConfigPath();
            if (!File.Exists(path))
                return null;
            var yaml = new YamlStream();
            using var reader = new StreamReader(path);
            yaml.Load(reader);
            return yaml.Documents.Count > 0 ? yaml.Documents[0].RootNode as YamlMappingNode : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or YamlDotNet.Core.YamlException)
        {
            return null;
        }
    }
}
