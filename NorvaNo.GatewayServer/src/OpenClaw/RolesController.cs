/*
 * Serves the admin role-model editor: it reads and changes which model an agent uses for its Main,
 * Fallback, Image, Sub-agent and Background roles, for either Hermes or OpenClaw. Each action
 * first resolves the optional agent query to a normalized id and returns early on an error result.
 * It then checks the requested refs against that agent's inventory and writes the change through
 * one of two paths. One path is a role adapter made by AdapterFactory; the other is a settings
 * store paired with a tuner or the tier-routing loop. Settings are written only after the tuner or
 * registration step has not failed. Every successful mutation answers with the same body as the
 * GET, rebuilt by BuildResponseAsync from a fresh adapter and inventory, so it shows the state
 * after the write.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorvaNo.Bootstrap.Core.Agents;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Bootstrap.Core.LocalModels;
using NorvaNo.GatewayServer.Configuration;
using NorvaNo.GatewayServer.Cost.Heartbeat;
using NorvaNo.GatewayServer.Cost.HermesAuxModels;
using NorvaNo.GatewayServer.Cost.HermesFailover;
using NorvaNo.GatewayServer.Cost.HermesLocalFastPath;
using NorvaNo.GatewayServer.Cost.Routing;
using NorvaNo.GatewayServer.LocalModels;
using NorvaNo.Logging;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace NorvaNo.GatewayServer.OpenClaw;

/// <summary>
/// Endpoints under <c>/api/roles</c>: the gateway's role-model adapter —
/// <c>GET /api/roles</c> lists every <c>ModelRole</c> with its current assignment;
/// <c>PUT /api/roles/main</c> sets the Main model; <c>PUT /api/roles/fallback</c> sets the
/// ordered fallback chain; <c>PUT /api/roles/image</c> sets the Image model;
/// <c>PUT/DELETE /api/roles/subagent</c> and <c>PUT/DELETE /api/roles/background</c> set or
/// clear the Sub-agent and Background models.
/// </summary>
[ApiController]
[Route("api/roles")]
[Authorize(Policy = "AdminOrLocalSession")]
public sealed class RolesController : ControllerBase
{
    /// <summary>
    /// Snapshot of the gateway options taken once in the constructor. ActiveAgent and
    /// InstalledAgents drive agent resolution, and GatewayUrl is passed to every Hermes tuner call.
    /// </summary>
    private readonly GatewayOptions _options;
    /// <summary>
    /// Together with _tierLoop, this backs the OpenClaw fallback path: the manual chain and routing
    /// switches are written here, then the loop is asked to re-evaluate.
    /// </summary>
    private readonly TierRoutingSettingsStore _tierSettings;
    private readonly TierRoutingControlLoop _tierLoop;
    /// <summary>
    /// Failover store and tuner work as a pair. The tuner edits Hermes config and returns the keys
    /// it now owns; those OwnedKeys are saved back here so a later Revert knows what to undo.
    /// </summary>
    private readonly HermesFailoverSettingsStore _hermesFailoverSettings;
    private readonly HermesFailoverTuner _hermesFailoverTuner;
    /// <summary>
    /// Used only by the suggest endpoint to order candidate fallbacks.
    /// </summary>
    private readonly FallbackChainCostOrderer _costOrderer;
    /// <summary>
    /// The aux store, tuner and local options serve the Hermes Background role. Local options are
    /// built only when a local provider is chosen.
    /// </summary>
    private readonly HermesAuxModelsSettingsStore _auxSettings;
    private readonly HermesAuxModelTuner _auxTuner;
    private readonly HermesAuxLocalOptionsProvider _auxLocalOptions;
    /// <summary>
    /// Holds the OpenClaw sub-agent ownership flag and the overlay switches that IsSubagentManaged
    /// reads.
    /// </summary>
    private readonly HeartbeatCollapseSettingsStore _heartbeatSettings;
    /// <summary>
    /// The local fast-path store and tuner are used to read and release Hermes local sub-agent
    /// delegation.
    /// </summary>
    private readonly HermesLocalFastPathSettingsStore _hermesLocalSettings;
    private readonly HermesLocalFastPathTuner _hermesLocalTuner;
    private readonly ILocalFastPathStateProvider _localState;
    /// <summary>
    /// Optional; when null, BuildInventoryAsync returns the raw provider inventory unchanged.
    /// </summary>
    private readonly LocalModelInventoryEnricher? _localEnricher;

    /// <summary>
    /// Compared ordinally against the normalized agent id. Any other id takes the OpenClaw branch
    /// everywhere in this class.
    /// </summary>
    private const string HermesAgent = "hermes";

    /// <summary>
    /// localEnricher defaults to null, so the controller can be constructed without an enricher.
    /// </summary>
    public RolesController(
        IOptions<GatewayOptions> options,
        TierRoutingSettingsStore tierSettings,
        TierRoutingControlLoop tierLoop,
        HermesFailoverSettingsStore hermesFailoverSettings,
        HermesFailoverTuner hermesFailoverTuner,
        FallbackChainCostOrderer costOrderer,
        HermesAuxModelsSettingsStore auxSettings,
        HermesAuxModelTuner auxTuner,
        HermesAuxLocalOptionsProvider auxLocalOptions,
        HeartbeatCollapseSettingsStore heartbeatSettings,
        HermesLocalFastPathSettingsStore hermesLocalSettings,
        HermesLocalFastPathTuner hermesLocalTuner,
        ILocalFastPathStateProvider localState,
        LocalModelInventoryEnricher? localEnricher = null)
    {
        _options = options.Value;
        _tierSettings = tierSettings;
        _tierLoop = tierLoop;
        _hermesFailoverSettings = hermesFailoverSettings;
        _hermesFailoverTuner = hermesFailoverTuner;
        _costOrderer = costOrderer;
        _auxSettings = auxSettings;
        _auxTuner = auxTuner;
        _auxLocalOptions = auxLocalOptions;
        _heartbeatSettings = heartbeatSettings;
        _hermesLocalSettings = hermesLocalSettings;
        _hermesLocalTuner = hermesLocalTuner;
        _localState = localState;
        _localEnricher = localEnricher;
    }

    /// <summary>Inventory resolution is factored out so tests can point it at a fake inventory.</summary>
    internal static Func<string, ProviderInventory> InventoryProvider { get; set; } =
        ProviderInventoryService.BuildInventory;

    /// <summary>
    /// Static and settable like InventoryProvider, so a replacement affects every controller
    /// instance. It is called on each use rather than cached, so each request sees the current
    /// install mode.
    /// </summary>
    internal static Func<OpenClawInstallMode> InstallModeResolver { get; set; } =
        OpenClawInstallDetector.DetectInstallMode;

    /// <summary>
    /// Builds a new adapter on every call, so no adapter state survives between calls. An ordinal
    /// match on "hermes" picks HermesRoleAdapter; every other id gets OpenClawRoleAdapter with the
    /// given install mode.
    /// </summary>
    internal static Func<string, OpenClawInstallMode, IModelRoleAdapter> AdapterFactory { get; set; } =
        (agent, mode) => string.Equals(agent, HermesAgent, StringComparison.Ordinal)
            ? new HermesRoleAdapter()
            : new OpenClawRoleAdapter(mode);

    [HttpGet]
    public async Task<IActionResult> GetRoles([FromQuery] string? agent, CancellationToken ct)
    {
        // Every action begins with this pair. When error is non-null it is a 404 result and is
        // returned as is; resolved is only used when error is null.
        var (resolved, error) = ResolveRequestedAgent(agent);
        if (error is not null)
        {
            return error;
        }

        // A plain read carries no message, notice or restart flag.
        return Ok(await BuildResponseAsync(resolved, ct).ConfigureAwait(false));
    }

    /// <summary>
    /// The agent's routable models, enriched with the materialized local inventory when an
    /// enricher is registered.
    /// </summary>
    private async Task<ProviderInventory> BuildInventoryAsync(string agent, CancellationToken ct)
    {
        // The provider hook is synchronous; only the optional enrichment step is awaited.
        var raw = InventoryProvider(agent);
        return _localEnricher is null
            ? raw
            : await _localEnricher.EnrichAsync(agent, raw, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Order matters: agent resolution, body shape check, inventory membership, adapter write, then
    /// a rebuilt response. A failure at any step returns before anything is written.
    /// </summary>
    [HttpPut("main")]
    public async Task<IActionResult> AssignMain(
        [FromBody] AssignModelRequest request,
        [FromQuery] string? agent,
        CancellationToken ct)
    {
        var (resolved, error) = ResolveRequestedAgent(agent);
        if (error is not null)
        {
            return error;
        }

        // The shape check runs before the inventory is built, so a missing field fails fast with
        // 400 and no inventory work.
        if (request is null || string.IsNullOrWhiteSpace(request.ProviderId) ||
            string.IsNullOrWhiteSpace(request.ModelId))
        {
            return BadRequest(Err("A provider and model are required."));
        }

        var inventory = await BuildInventoryAsync(resolved, ct).ConfigureAwait(false);
        // Builds a one-element ref list. ValidateAssignable repeats the whitespace check, but here
        // it is mainly the inventory membership test.
        var validationError = ValidateAssignable(
            inventory, [(request.ProviderId, request.ModelId)]);
        if (validationError is not null)
        {
            return BadRequest(Err(validationError));
        }

        var installMode = InstallModeResolver();
        var adapter = AdapterFactory(resolved, installMode);

        // A local main carries its endpoint URL and recommended num_ctx where the gateway
        // knows them.
        var (mainEndpointUrl, mainRecommendedNumCtx) = await ResolveLocalMainInputsAsync(
                request.ProviderId,
                request.ModelId,
                ct)
            .ConfigureAwait(false);
        // ApplyMainRole receives the endpoint URL and num_ctx resolved above; both may be null for
        // any provider.
        var result = adapter.ApplyMainRole(new MainRoleRequest
        {
            ProviderId = request.ProviderId,
            ModelId = request.ModelId,
            // Reuse an existing key — the editor never asks for a key.
            ApiKey = null,
            OwnEndpointUrl = mainEndpointUrl,
            RecommendedNumCtx = mainRecommendedNumCtx,
        });

        // The adapter's own error text wins; the generic text is used only when it gives none.
        if (!result.Success)
        {
            return BadRequest(Err(result.Error ?? "Failed to assign the Main model."));
        }

        // The response is rebuilt after the write, so it reflects the new Main assignment along
        // with the adapter's message and restart flag.
        return Ok(await BuildResponseAsync(
                resolved, ct, result.Message, result.RequiresRestart)
            .ConfigureAwait(false));
    }

    /// <summary>
    /// The main pair's local inputs for one ref: for <c>ollama</c> the model matrix's positive
    /// recommended <c>num_ctx</c>; for <c>localfastpath</c> the materialized endpoint URL.
    /// Any other provider yields nulls.
    /// </summary>
    private async Task<(string? EndpointUrl, int? RecommendedNumCtx)> ResolveLocalMainInputsAsync(
        string providerId,
        string modelId,
        CancellationToken ct)
    {
        // The provider match is ordinal and case-sensitive, while the model lookup in the matrix
        // below ignores case.
        if (string.Equals(providerId, "ollama", StringComparison.Ordinal))
        {
            // The matrix is loaded on every call; a model missing from it simply gives a null
            // num_ctx.
            var matrix = OllamaModelMatrix.Load();
            var entry = matrix.FirstOrDefault(e => string.Equals(e.Id, modelId, StringComparison.OrdinalIgnoreCase));
            // The pattern keeps only positive values: a recommended 8192 passes through as 8192,
            // while 0, a negative value, a null value or no entry all give null.
            var ctx = entry?.RecommendedNumCtx is > 0 ? entry.RecommendedNumCtx : (int?)null;
            return (null, ctx);
        }

        if (string.Equals(providerId, "localfastpath", StringComparison.Ordinal))
        {
            // A null state or null model both yield a null URL; num_ctx is never supplied for this
            // provider.
            var state = await _localState.GetStateAsync(ct).ConfigureAwait(false);
            return (state?.Model?.EndpointUrl, null);
        }

        return (null, null);
    }

    /// <summary>
    /// An empty chain is valid here: no body or no models list becomes an empty list, which passes
    /// validation and is written as an empty chain.
    /// </summary>
    [HttpPut("fallback")]
    public async Task<IActionResult> AssignFallbackAsync(
        [FromBody] AssignChainRequest request,
        [FromQuery] string? agent,
        CancellationToken ct)
    {
        var (resolved, error) = ResolveRequestedAgent(agent);
        if (error is not null)
        {
            return error;
        }

        var models = request?.Models ?? [];

        var inventory = await BuildInventoryAsync(resolved, ct).ConfigureAwait(false);
        // Each ref is checked in order and the first failure is returned. Duplicate refs are not
        // rejected.
        var validationError = ValidateAssignable(inventory, models.Select(m => (m.ProviderId, m.ModelId)));
        if (validationError is not null)
        {
            return BadRequest(Err(validationError));
        }

        // Hermes chains go through the failover tuner; every other agent takes the tier-routing
        // path.
        if (string.Equals(resolved, HermesAgent, StringComparison.Ordinal))
        {
            return await AssignHermesFallbackAsync(resolved, models, ct).ConfigureAwait(false);
        }

        return await AssignOpenClawFallbackAsync(resolved, models, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Registration happens before any settings write, so a failed registration leaves tier
    /// settings untouched.
    /// </summary>
    private async Task<IActionResult> AssignOpenClawFallbackAsync(
        string agent,
        IReadOnlyList<ModelRef> models,
        CancellationToken ct)
    {
        // Refs are flattened to "provider/model" strings, e.g. ("p1","m1") becomes "p1/m1", and
        // that list is both registered and stored.
        var fullIds = models
            .Select(m => $"{m.ProviderId}/{m.ModelId}")
            .ToList();

        // Register the chain's models first, then write the chain.
        var (registered, registerError) = OpenClawModelService.RegisterModels(fullIds, InstallModeResolver());
        if (!registered)
        {
            return BadRequest(Err(registerError ?? "Failed to register the fallback models."));
        }

        var current = _tierSettings.Read();
        // Read-modify-write via a record copy. Tier routing is switched on by a non-empty chain;
        // an empty chain keeps the current value. For example, current false with zero ids stays
        // false, and current false with two ids becomes true. The kill switch is cleared in both
        // cases.
        _tierSettings.Write(current with
        {
            ManualFallbacks = fullIds,
            EnableTierRouting = fullIds.Count > 0 || current.EnableTierRouting,
            KillSwitchEngaged = false,
            // A manual fallback chain resumes tier routing, so it also clears any per-agent
            // opt-out (otherwise the saved chain would never take effect for that agent).
            PerAgentOverrides = ClearOptOut(current.PerAgentOverrides, "openclaw"),
            UpdatedAt = DateTimeOffset.UtcNow,
        });

        // Awaited, unlike the reset path, so any router warnings are known before the response is
        // built. When there are warnings, their joined text becomes both the message and the
        // notice.
        var eval = await _tierLoop.EvaluateNowAsync(ct).ConfigureAwait(false);
        string? notice = null;
        string message;
        if (eval.Warnings.Count > 0)
        {
            // Surface the router's own warnings instead of swallowing them.
            var warning = string.Join(" ", eval.Warnings);
            notice = warning;
            message = warning;
        }
        else
        {
            // Only the wording changes with chain length; zero ids still count as a successful
            // save.
            message = fullIds.Count >= 1
                ? "Fallback chain saved. OpenClaw will fall through it when your Main model is unavailable."
                : "Fallback chain saved.";
        }

        return Ok(await BuildResponseAsync(agent, ct, message, notice: notice).ConfigureAwait(false));
    }

    /// <summary>
    /// Returns <paramref name="overrides"/> with the agent's opt-out flag cleared, or the original
    /// dictionary when that agent has no opt-out override. Assigning an OpenClaw chain re-enables
    /// routing for the agent, so a stale opt-out must not survive it.
    /// </summary>
    internal static IReadOnlyDictionary<string, RoutingAgentOverride> ClearOptOut(
        IReadOnlyDictionary<string, RoutingAgentOverride> overrides,
        string agentId)
    {
        // No copy is made when the agent has no override or is not opted out, so callers may get
        // back the same instance.
        if (!overrides.TryGetValue(agentId, out var existing) || !existing.OptOut)
        {
            return overrides;
        }

        // The copy uses an ordinal comparer whatever comparer the source had, and changes only the
        // one agent's entry, e.g. {"openclaw": OptOut=true} becomes {"openclaw": OptOut=false}.
        var updated = new Dictionary<string, RoutingAgentOverride>(overrides, StringComparer.Ordinal);
        updated[agentId] = existing with { OptOut = false };
        return updated;
    }

    private async Task<IActionResult> AssignHermesFallbackAsync(
        string agent,
        IReadOnlyList<ModelRef> models,
        CancellationToken ct)
    {
        // Refs map one-to-one to failover entries in the order received.
        var chain = models
            .Select(m => new HermesFallbackEntry { Provider = m.ProviderId, Model = m.ModelId })
            .ToList();

        var current = _hermesFailoverSettings.Read();
        // The plan is built from a modified copy; current is left as is so the later write starts
        // from the same base.
        var plan = (current with { MainChain = chain, EnableFailover = true }).ToPlan();

        // The tuner receives the keys it owned before, so it can replace its earlier edits rather
        // than add to them.
        var result = await _hermesFailoverTuner.ApplyAsync(
            plan, current.OwnedKeys, _options.GatewayUrl, ct).ConfigureAwait(false);

        // Only the listed outcomes are errors; any other outcome continues to the write below.
        switch (result.Outcome)
        {
            // The message falls back in order: the tuner's message, then its validation errors
            // joined by "; ", then "Rejected.".
            case HermesFailoverOutcome.ValidationFailed or HermesFailoverOutcome.NotYamlDocument
                or HermesFailoverOutcome.NotHonestMode:
            {
                // 422: the tuner rejected the plan.
                return UnprocessableEntity(Err(result.Message
                    ?? (result.ValidationErrors.Count > 0
                        ? string.Join("; ", result.ValidationErrors)
                        : "Rejected.")));
            }
            case HermesFailoverOutcome.WriteFailed:
            {
                return StatusCode(StatusCodes.Status500InternalServerError,
                    Err(result.Message ?? "Write failed."));
            }
        }

        // OwnedKeys come from the tuner's result, so a later reset reverts exactly what this apply
        // wrote.
        _hermesFailoverSettings.Write(current with
        {
            EnableFailover = true,
            MainChain = chain,
            OwnedKeys = result.OwnedKeys,
            UpdatedAt = DateTimeOffset.UtcNow,
        });

        // The restart wording is shown only for chains of two or more entries; the response's
        // restart flag still comes from the tuner.
        var message = chain.Count >= 2
            ? "Fallback chain saved. Takes effect on the next Hermes restart."
            : "Fallback chain saved.";
        return Ok(await BuildResponseAsync(
                agent, ct, message, result.RestartRequired)
            .ConfigureAwait(false));
    }

    /// <summary>
    /// Suggests a degradation fallback chain for the current Main model from the agent's
    /// inventory, ordered by the cost orderer, with the orderer's warning when it has one.
    /// </summary>
    [HttpGet("fallback/suggest")]
    public async Task<IActionResult> SuggestFallbackAsync(
        [FromQuery] string? agent,
        CancellationToken ct)
    {
        var (resolved, error) = ResolveRequestedAgent(agent);
        if (error is not null)
        {
            return error;
        }

        var inventory = await BuildInventoryAsync(resolved, ct).ConfigureAwait(false);
        var adapter = AdapterFactory(resolved, InstallModeResolver());
        var assignments = adapter.GetRoleAssignments();
        // Takes the first ref of the Main role. With no Main role or no refs this becomes an empty
        // string, which SplitRef turns into ("", "").
        var mainRef = assignments.FirstOrDefault(r => r.Role == ModelRole.Main)?.ModelRefs.FirstOrDefault();
        var (mainProvider, mainModel) = SplitRef(mainRef ?? string.Empty);
        var mainEntry = new HermesFallbackEntry { Provider = mainProvider, Model = mainModel };

        // Every inventory model is offered as a candidate, in inventory order, and the orderer
        // picks and orders the result.
        var result = _costOrderer.OrderDegradation(
            mainEntry,
            inventory.Models
                .Select(m => new HermesFallbackEntry { Provider = m.ProviderId, Model = m.ModelId })
                .ToList(),
            3);

        // A null model from the orderer is sent as an empty string, and a single warning becomes a
        // one-element list.
        return Ok(new SuggestResponse
        {
            Models = result.Entries
                .Select(e => new ModelRef { ProviderId = e.Provider, ModelId = e.Model ?? string.Empty })
                .ToList(),
            Warnings = result.Warning is null ? [] : [result.Warning],
        });
    }

    [HttpPost("fallback/reset")]
    public async Task<IActionResult> ResetFallback([FromQuery] string? agent, CancellationToken ct)
    {
        var (resolved, error) = ResolveRequestedAgent(agent);
        if (error is not null)
        {
            return error;
        }

        // On Hermes only WriteFailed counts as an error; every other revert outcome is persisted
        // below.
        if (string.Equals(resolved, HermesAgent, StringComparison.Ordinal))
        {
            var currentH = _hermesFailoverSettings.Read();
            var revertedH = _hermesFailoverTuner.Revert(currentH.OwnedKeys, _options.GatewayUrl);
            if (revertedH.Outcome == HermesFailoverOutcome.WriteFailed)
            {
                return StatusCode(StatusCodes.Status500InternalServerError,
                    Err(revertedH.Message ?? "Revert failed."));
            }

            // Failover is switched off, the chain emptied, and OwnedKeys replaced with what the
            // revert left.
            _hermesFailoverSettings.Write(currentH with
            {
                EnableFailover = false,
                MainChain = [],
                OwnedKeys = revertedH.OwnedKeys,
                UpdatedAt = DateTimeOffset.UtcNow,
            });

            return Ok(await BuildResponseAsync(
                    resolved, ct, "Fallback chain cleared.", revertedH.RestartRequired)
                .ConfigureAwait(false));
        }

        // Clear the manual chain, switch tier routing off and engage the kill switch, then let
        // the control loop re-evaluate.
        var current = _tierSettings.Read();
        // This is the opposite of assigning a chain: routing off and kill switch on. Per-agent
        // overrides are left unchanged.
        _tierSettings.Write(current with
        {
            ManualFallbacks = [],
            EnableTierRouting = false,
            KillSwitchEngaged = true,
            UpdatedAt = DateTimeOffset.UtcNow,
        });
        // Not awaited, so the response may be built before the loop re-evaluates; the restart flag
        // is always false on this path.
        _tierLoop.RequestEvaluation();

        return Ok(await BuildResponseAsync(
                resolved, ct, "Fallback chain cleared.", requiresRestart: false)
            .ConfigureAwait(false));
    }

    [HttpPut("image")]
    public async Task<IActionResult> AssignImage(
        [FromBody] AssignModelRequest request,
        [FromQuery] string? agent,
        CancellationToken ct)
    {
        var (resolved, error) = ResolveRequestedAgent(agent);
        if (error is not null)
        {
            return error;
        }

        if (request is null || string.IsNullOrWhiteSpace(request.ProviderId) ||
            string.IsNullOrWhiteSpace(request.ModelId))
        {
            return BadRequest(Err("A provider and model are required."));
        }

        var inventory = await BuildInventoryAsync(resolved, ct).ConfigureAwait(false);
        var validationError = ValidateAssignable(inventory, [(request.ProviderId, request.ModelId)]);
        if (validationError is not null)
        {
            return BadRequest(Err(validationError));
        }

        var adapter = AdapterFactory(resolved, InstallModeResolver());
        // Image takes exactly one model, converted with inventory metadata so the adapter sees
        // pricing, context window and vision support.
        var result = adapter.ApplyRole(new RoleAssignment
        {
            Role = ModelRole.Image,
            OrderedModels = new[] { ToModel(inventory, request.ProviderId, request.ModelId) },
        });

        if (!result.Success)
        {
            return BadRequest(Err(result.Error ?? "Failed to assign the Image model."));
        }

        // Unlike Main, a missing adapter message falls back to a fixed success text.
        return Ok(await BuildResponseAsync(
                resolved, ct, result.Message ?? "Image model saved.", result.RequiresRestart)
            .ConfigureAwait(false));
    }

    /// <summary>
    /// Sets the SubAgent role explicitly. On Hermes an active local sub-agent delegation is
    /// released first so the choice takes effect; on OpenClaw the slot becomes user-owned.
    /// </summary>
    [HttpPut("subagent")]
    public async Task<IActionResult> AssignSubagent(
        [FromBody] AssignModelRequest request,
        [FromQuery] string? agent,
        CancellationToken ct)
    {
        var (resolved, error) = ResolveRequestedAgent(agent);
        if (error is not null)
        {
            return error;
        }

        if (request is null || string.IsNullOrWhiteSpace(request.ProviderId) ||
            string.IsNullOrWhiteSpace(request.ModelId))
        {
            return BadRequest(Err("A provider and model are required."));
        }

        var inventory = await BuildInventoryAsync(resolved, ct).ConfigureAwait(false);
        var validationError = ValidateAssignable(inventory, [(request.ProviderId, request.ModelId)]);
        if (validationError is not null)
        {
            return BadRequest(Err(validationError));
        }

        // The overlay state is read before any change, so the message and release decision reflect
        // the state before this assignment.
        var isHermes = string.Equals(resolved, HermesAgent, StringComparison.Ordinal);
        var overlayWasActive = IsSubagentManaged(isHermes);
        if (isHermes && overlayWasActive)
        {
            // A failed release returns its 500 result before the role is applied, so the sub-agent
            // model is unchanged in that case.
            var release = await ReleaseHermesDelegationAsync(ct).ConfigureAwait(false);
            if (release is not null)
            {
                return release;
            }
        }

        var adapter = AdapterFactory(resolved, InstallModeResolver());
        var result = adapter.ApplyRole(new RoleAssignment
        {
            Role = ModelRole.Subagent,
            OrderedModels = new[] { ToModel(inventory, request.ProviderId, request.ModelId) },
        });

        if (!result.Success)
        {
            return BadRequest(Err(result.Error ?? "Failed to assign the Subagent model."));
        }

        // The slot's value is now user-owned.
        if (!isHermes)
        {
            // Set only after the adapter succeeded, so a failed assignment leaves ownership as it
            // was.
            SetSubagentUserOwned(true);
        }

        // OpenClaw + overlay on ⇒ override notice; Hermes + delegation on ⇒ delegation-off
        // notice; otherwise the plain success the adapter already returned.
        var message = isHermes
            ? (overlayWasActive
                ? "Sub-agent model saved. Local sub-agent delegation was turned off so your choice takes effect (restart Hermes to apply)."
                : result.Message ?? "Sub-agent model saved.")
            : (overlayWasActive
                ? "Sub-agent model saved. It now overrides cheap-invisible-work routing for sub-agents."
                : result.Message ?? "Sub-agent model saved.");

        return Ok(await BuildResponseAsync(
                resolved, ct, message, result.RequiresRestart)
            .ConfigureAwait(false));
    }

    [HttpDelete("subagent")]
    public async Task<IActionResult> UnsetSubagent([FromQuery] string? agent, CancellationToken ct)
    {
        var (resolved, error) = ResolveRequestedAgent(agent);
        if (error is not null)
        {
            return error;
        }

        var isHermes = string.Equals(resolved, HermesAgent, StringComparison.Ordinal);
        var adapter = AdapterFactory(resolved, InstallModeResolver());
        // No body or inventory check is needed when clearing.
        var result = adapter.ClearRole(ModelRole.Subagent);
        if (!result.Success)
        {
            return BadRequest(Err(result.Error ?? "Failed to clear the Subagent model."));
        }

        // Clearing returns the slot's ownership to derived.
        string message;
        if (isHermes)
        {
            // Hermes delegation is not switched back on here; only the adapter's slot is cleared.
            message = result.Message ?? "Sub-agent model cleared. It now inherits the Main model.";
        }
        else
        {
            // Returning ownership lets IsSubagentManaged report the overlay again when its
            // switches are on.
            SetSubagentUserOwned(false);
            message = "Sub-agent model cleared. It now inherits the Main model. If cheap-invisible-work is on, the cost overlay may route sub-agents to a cheap model again.";
        }

        return Ok(await BuildResponseAsync(
                resolved, ct, message, result.RequiresRestart)
            .ConfigureAwait(false));
    }

    private void SetSubagentUserOwned(bool owned)
    {
        // Skips the write when the flag already matches, so UpdatedAt is not bumped by a no-op.
        var current = _heartbeatSettings.Read();
        if (current.SubagentsUserOwned == owned)
        {
            return;
        }

        _heartbeatSettings.Write(current with
        {
            SubagentsUserOwned = owned,
            UpdatedAt = DateTimeOffset.UtcNow,
        });
    }

    /// <summary>
    /// Releases the Hermes local sub-agent delegation because a role assignment is an
    /// unconditional grant. Returns null on success or when delegation wasn't active; an error
    /// result when the config write failed.
    /// </summary>
    private async Task<IActionResult?> ReleaseHermesDelegationAsync(CancellationToken ct)
    {
        var current = _hermesLocalSettings.Read();
        // When delegation is already off there is nothing to release and no tuner call is made.
        if (!current.DelegateToLocal)
        {
            return null;
        }

        var plan = (current with { DelegateToLocal = false }).ToPlan();
        // Local options are built so the tuner gets current local availability alongside the plan.
        var local = await _auxLocalOptions.BuildAsync(ct).ConfigureAwait(false);
        var result = await _hermesLocalTuner.ApplyAsync(
                plan, local.ToAvailability(), current.OwnedKeys, current.ProviderName,
                _options.GatewayUrl, ct)
            .ConfigureAwait(false);

        // Only WriteFailed is an error; any other outcome is persisted as released.
        if (result.Outcome == HermesLocalFastPathOutcome.WriteFailed)
        {
            return StatusCode(StatusCodes.Status500InternalServerError,
                Err(result.Message ?? "Failed to turn off local sub-agent delegation."));
        }

        // The delegation model is cleared along with the flag, and OwnedKeys are replaced with the
        // tuner's result.
        _hermesLocalSettings.Write(current with
        {
            DelegateToLocal = false,
            DelegationModel = null,
            OwnedKeys = result.OwnedKeys,
            UpdatedAt = DateTimeOffset.UtcNow,
        });

        return null;
    }

    [HttpPut("background")]
    public async Task<IActionResult> AssignBackground(
        [FromBody] AssignModelRequest request,
        [FromQuery] string? agent,
        CancellationToken ct)
    {
        var (resolved, error) = ResolveRequestedAgent(agent);
        if (error is not null)
        {
            return error;
        }

        // The agent check comes before the body check, so an OpenClaw request with an empty body
        // gets this message rather than the missing-field one.
        if (!string.Equals(resolved, HermesAgent, StringComparison.Ordinal))
        {
            return BadRequest(Err(
                "OpenClaw has no first-class background/auxiliary model role."));
        }

        if (request is null || string.IsNullOrWhiteSpace(request.ProviderId) ||
            string.IsNullOrWhiteSpace(request.ModelId))
        {
            return BadRequest(Err("A provider and model are required."));
        }

        var inventory = await BuildInventoryAsync(resolved, ct).ConfigureAwait(false);
        var validationError = ValidateAssignable(inventory, [(request.ProviderId, request.ModelId)]);
        if (validationError is not null)
        {
            return BadRequest(Err(validationError));
        }

        // Hermes only: one model across the standard (non-vision) housekeeping tasks. A local
        // model routes through the local options; anything else through its named provider.
        var isLocal = request.ProviderId is "ollama" or "localfastpath";
        var route = isLocal
            ? new AuxTaskRoute { Kind = AuxRouteKind.Local, Model = request.ModelId }
            : new AuxTaskRoute { Kind = AuxRouteKind.CheapCloud, Provider = request.ProviderId, Model = request.ModelId };
        // Local availability is built only for a local route; a cloud route passes the unavailable
        // value.
        var availability = isLocal
            ? (await _auxLocalOptions.BuildAsync(ct).ConfigureAwait(false)).ToAvailability()
            : HermesAuxLocalAvailability.Unavailable;

        var current = _auxSettings.Read();
        // Copies the current routes with an ordinal comparer and overwrites only non-vision
        // registry tasks. A vision task and any entry not in the registry keep their earlier
        // routes.
        var tasks = new Dictionary<string, AuxTaskRoute>(current.Tasks, StringComparer.Ordinal);
        foreach (var descriptor in HermesAuxTaskRegistry.Default.Where(t => !t.RequiresVision))
        {
            tasks[descriptor.Key] = route;
        }

        // Aux routing is enabled and IncludeAdvanced is carried over, so this endpoint never
        // changes that setting.
        var plan = new HermesAuxModelPlan
        {
            Enabled = true,
            IncludeAdvanced = current.IncludeAdvanced,
            Tasks = tasks,
        };
        var result = await _auxTuner.ApplyAsync(
                plan, availability, current.OwnedKeys, _options.GatewayUrl, ct)
            .ConfigureAwait(false);

        // Same error mapping as the Hermes fallback path: listed rejections give 422, a failed
        // write gives 500, and anything else is saved.
        switch (result.Outcome)
        {
            case HermesAuxModelOutcome.ValidationFailed or HermesAuxModelOutcome.NotYamlDocument
                or HermesAuxModelOutcome.NotHonestMode:
            {
                // 422: the tuner rejected the plan.
                return UnprocessableEntity(Err(result.Message
                    ?? (result.ValidationErrors.Count > 0
                        ? string.Join("; ", result.ValidationErrors)
                        : "Rejected.")));
            }
            case HermesAuxModelOutcome.WriteFailed:
            {
                return StatusCode(StatusCodes.Status500InternalServerError,
                    Err(result.Message ?? "Write failed."));
            }
        }

        // Settings are written only after the tuner accepted the plan, storing the same task map
        // the tuner applied.
        _auxSettings.Write(current with
        {
            EnableAuxRouting = true,
            IncludeAdvanced = plan.IncludeAdvanced,
            Tasks = tasks,
            OwnedKeys = result.OwnedKeys,
            UpdatedAt = DateTimeOffset.UtcNow,
        });

        return Ok(await BuildResponseAsync(
                resolved, ct,
                "Background model saved for the standard housekeeping tasks. " +
                "Vision and per-task routing are on the Background work page.",
                result.RestartRequired)
            .ConfigureAwait(false));
    }

    /// <summary>
    /// Clears the background model: the tuner reverts the keys it owns and auxiliary routing is
    /// switched off, so background work inherits the Main model again.
    /// </summary>
    [HttpDelete("background")]
    public async Task<IActionResult> UnsetBackground([FromQuery] string? agent, CancellationToken ct)
    {
        var (resolved, error) = ResolveRequestedAgent(agent);
        if (error is not null)
        {
            return error;
        }

        if (!string.Equals(resolved, HermesAgent, StringComparison.Ordinal))
        {
            return BadRequest(Err("OpenClaw has no first-class background/auxiliary model role."));
        }

        var current = _auxSettings.Read();
        // Revert is synchronous and uses the stored OwnedKeys, so it undoes only keys the tuner
        // recorded.
        var revert = _auxTuner.Revert(current.OwnedKeys, _options.GatewayUrl);

        if (revert.Outcome == HermesAuxModelOutcome.WriteFailed)
        {
            return StatusCode(StatusCodes.Status500InternalServerError,
                Err(revert.Message ?? "Revert failed."));
        }

        // The task map is emptied completely, including vision routes set on the Background work
        // page.
        _auxSettings.Write(current with
        {
            EnableAuxRouting = false,
            Tasks = new Dictionary<string, AuxTaskRoute>(StringComparer.Ordinal),
            OwnedKeys = revert.OwnedKeys,
            UpdatedAt = DateTimeOffset.UtcNow,
        });

        return Ok(await BuildResponseAsync(
                resolved, ct,
                "Background model cleared. Background work now inherits the Main model.",
                revert.RestartRequired)
            .ConfigureAwait(false));
    }

    /// <summary>
    /// Callers validate the ref against this same inventory first. A miss still yields a model with
    /// the model id as display name, null pricing and context window, and no vision support.
    /// </summary>
    private static AvailableModel ToModel(ProviderInventory inventory, string providerId, string modelId)
    {
        AvailableModel? candidate = null;
        for (var i = 0; i < inventory.Models.Count; i++)
        {
            var m = inventory.Models[i];
            if (string.Equals(m.ProviderId, providerId, StringComparison.Ordinal) &&
                string.Equals(m.ModelId, modelId, StringComparison.Ordinal))
            {
                candidate = m;
                break;
            }
        }

        return new AvailableModel
        {
            ProviderId = providerId,
            ModelId = modelId,
            DisplayName = candidate?.DisplayName ?? modelId,
            Pricing = candidate?.Pricing,
            ContextWindow = candidate?.ContextWindow,
            SupportsVision = candidate?.SupportsVision ?? false,
        };
    }

    /// <summary>
    /// Lists the agent's role assignments; shared by the read and every mutation's response body.
    /// <paramref name="message"/> carries a human-readable caveat and <paramref name="requiresRestart"/>
    /// flags a change that takes effect only after a restart.
    /// </summary>
    private async Task<RolesResponse> BuildResponseAsync(
        string agent,
        CancellationToken ct,
        string? message = null,
        bool requiresRestart = false,
        string? notice = null)
    {
        // A fresh adapter and inventory are made on each call, so a response after a mutation
        // shows the saved state.
        var installMode = InstallModeResolver();
        var adapter = AdapterFactory(agent, installMode);

        var inventory = await BuildInventoryAsync(agent, ct).ConfigureAwait(false);
        var isHermes = string.Equals(agent, HermesAgent, StringComparison.Ordinal);
        // Overlay state is read once and shared by every role view in this response.
        var subagentOverlayActive = IsSubagentManaged(isHermes);

        // Roles keep the order the adapter returns them in.
        var roles = adapter.GetRoleAssignments()
            .Select(state => BuildRoleView(state, isHermes, inventory, subagentOverlayActive))
            .ToList();

        return new RolesResponse
        {
            AgentId = agent,
            Message = message,
            Notice = notice,
            RequiresRestart = requiresRestart,
            Roles = roles,
        };
    }

    private static RoleView BuildRoleView(
        RoleAssignmentState state,
        bool isHermes,
        ProviderInventory inventory,
        bool subagentOverlayActive)
    {
        // Any ModelRole outside these five is sent as read-only.
        var editable = state.Role is ModelRole.Main or ModelRole.Fallback or ModelRole.Image
            or ModelRole.Background or ModelRole.Subagent;

        // Background and Sub-agent link to the background cost-controls page.
        string? advancedHref = state.Role switch
        {
            ModelRole.Background => "/admin/cost-controls/background",
            ModelRole.Subagent => "/admin/cost-controls/background",
            _ => null,
        };

        string? overlayHint = null;
        // The hint appears only on the Sub-agent card and only while the overlay manages it; the
        // text depends on the agent.
        if (state.Role == ModelRole.Subagent && subagentOverlayActive)
        {
            overlayHint = isHermes
                ? "Assigning here turns off local sub-agent delegation so your model choice takes effect."
                : "Assigning here overrides cheap-invisible-work routing for sub-agents.";
        }

        return new RoleView
        {
            Role = state.Role.ToString().ToLowerInvariant(),
            Editable = editable,
            // Only the Fallback chain is ordered.
            Ordered = state.Role == ModelRole.Fallback,
            Tier = state.Tier.ToString().ToLowerInvariant(),
            Note = state.Note,
            Slot = state.Slot,
            OverlayHint = overlayHint,
            AdvancedHref = advancedHref,
            Models = state.ModelRefs.Select(r => EnrichRef(inventory, r)).ToList(),
        };
    }

    /// <summary>
    /// Whether the cost overlay currently manages the sub-agent model. Hermes: local delegation
    /// is on. OpenClaw: the kill switch is off, the slot is not user-owned, and either heartbeat
    /// collapse with cheap invisible work or the local fast path for sub-agents is on.
    /// </summary>
    private bool IsSubagentManaged(bool isHermes)
    {
        // On Hermes the answer depends only on local delegation; the heartbeat settings are not
        // read.
        if (isHermes)
        {
            var settings = _hermesLocalSettings.Read();
            return settings.DelegateToLocal;
        }

        var heartbeat = _heartbeatSettings.Read();
        // Either flag alone ends the check, so a user-owned slot is never reported as managed even
        // with every overlay switch on.
        if (heartbeat.KillSwitchEngaged || heartbeat.SubagentsUserOwned)
        {
            return false;
        }

        // Both halves need both of their flags. For example, collapse on with cheap invisible work
        // off, and the fast path off, gives false.
        var collapse = heartbeat.EnableHeartbeatCollapse && heartbeat.EnableCheapInvisibleWork;
        var localFastPath = heartbeat.UseLocalFastPathForInvisibleWork
            && heartbeat.LocalFastPathSlots.Subagents;
        return collapse || localFastPath;
    }

    /// <summary>
    /// Refs absent from the inventory are still returned, with the model id as display name.
    /// </summary>
    private static RoleModelView EnrichRef(ProviderInventory inventory, string reference)
    {
        var (providerId, modelId) = SplitRef(reference);
        AvailableModel? candidate = null;
        for (var i = 0; i < inventory.Models.Count; i++)
        {
            var m = inventory.Models[i];
            if (string.Equals(m.ProviderId, providerId, StringComparison.Ordinal) &&
                string.Equals(m.ModelId, modelId, StringComparison.Ordinal))
            {
                candidate = m;
                break;
            }
        }

        return new RoleModelView
        {
            ProviderId = providerId,
            ModelId = modelId,
            DisplayName = candidate?.DisplayName ?? modelId,
        };
    }

    /// <summary>Splits a "provider/model" reference on its FIRST separator.</summary>
    private static (string Provider, string Model) SplitRef(string reference)
    {
        // Examples: "p/m/x" gives ("p","m/x"); "m", "/m" and "p/" each give an empty provider with
        // the whole string as model; "" gives ("","").
        var slash = reference.IndexOf('/');
        return slash <= 0 || slash >= reference.Length - 1
            ? (string.Empty, reference)
            : (reference[..slash], reference[(slash + 1)..]);
    }

    /// <summary>Every ref must name a provider and be present in the agent's own inventory.</summary>
    private static string? ValidateAssignable(
        ProviderInventory inventory,
        IEnumerable<(string ProviderId, string ModelId)> refs)
    {
        // Returns the first failure in input order, so the client sees one error at a time; an
        // empty sequence returns null.
        foreach (var (providerId, modelId) in refs)
        {
            if (string.IsNullOrWhiteSpace(providerId) || string.IsNullOrWhiteSpace(modelId))
            {
                return "Each model must name a provider and a model.";
            }

            var exists = inventory.Models.Any(m =>
                string.Equals(m.ProviderId, providerId, StringComparison.Ordinal) &&
                string.Equals(m.ModelId, modelId, StringComparison.Ordinal));
            if (!exists)
            {
                return $"'{providerId}/{modelId}' is not available. Connect its provider on the Providers page first.";
            }
        }

        return null;
    }

    /// <summary>
    /// Resolves the optional <c>?agent=</c> query to a normalized agent id.
    /// Null/empty defaults to the gateway's configured active agent. Returns a 404 error result
    /// when the agent is neither the active agent nor an installed one.
    /// </summary>
    private (string? Agent, IActionResult? Error) ResolveRequestedAgent(string? agent)
    {
        // A blank query uses the active agent without an install check.
        if (string.IsNullOrWhiteSpace(agent))
        {
            return (ActiveAgentStore.Normalize(_options.ActiveAgent), null);
        }

        var normalized = ActiveAgentStore.Normalize(agent);
        // Any explicit agent, even one spelled differently that normalizes to the active one, must
        // pass IsInstalled.
        if (!IsInstalled(normalized))
        {
            // The normalized id is returned alongside the 404 but callers ignore it.
            return (normalized, NotFound(Err($"Agent '{normalized}' is not installed.")));
        }

        return (normalized, null);
    }

    private bool IsInstalled(string normalizedAgent)
    {
        // The active agent always counts as installed. Each configured entry is normalized before
        // comparison, and a null list counts as empty.
        if (string.Equals(normalizedAgent, ActiveAgentStore.Normalize(_options.ActiveAgent), StringComparison.Ordinal))
        {
            return true;
        }

        return (_options.InstalledAgents ?? [])
            .Any(a => string.Equals(ActiveAgentStore.Normalize(a), normalizedAgent, StringComparison.Ordinal));
    }

    /// <summary>
    /// Every error body has this single-field shape.
    /// </summary>
    private static RoleErrorResponse Err(string message) => new() { Error = message };

    // === DTOs ================================================================

    public sealed class ModelRef
    {
        /// <summary>
        /// Both members are required, so System.Text.Json rejects a chain entry that omits either;
        /// blank values are still caught by ValidateAssignable.
        /// </summary>
        [JsonPropertyName("providerId")]
        public required string ProviderId { get; init; }

        [JsonPropertyName("modelId")]
        public required string ModelId { get; init; }
    }

    public sealed class AssignModelRequest
    {
        /// <summary>
        /// Nullable with setters, so omitted fields arrive as null and each action's explicit check
        /// returns 400.
        /// </summary>
        [JsonPropertyName("providerId")]
        public string? ProviderId { get; set; }

        [JsonPropertyName("modelId")]
        public string? ModelId { get; set; }
    }

    public sealed class AssignChainRequest
    {
        /// <summary>
        /// Null is treated as an empty chain by the fallback endpoint.
        /// </summary>
        [JsonPropertyName("models")]
        public List<ModelRef>? Models { get; set; }
    }

    public sealed class RolesResponse
    {
        /// <summary>
        /// Always the normalized id resolved from the query or the active agent.
        /// </summary>
        [JsonPropertyName("agentId")]
        public required string AgentId { get; init; }

        /// <summary>
        /// Optional human-readable message accompanying a mutation. Always null on the plain
        /// <c>GET /api/roles</c> read.
        /// </summary>
        [JsonPropertyName("message")]
        public string? Message { get; init; }

        /// <summary>
        /// Optional secondary notice, e.g. the router's warnings after a fallback chain is saved.
        /// </summary>
        [JsonPropertyName("notice")]
        public string? Notice { get; init; }

        /// <summary>True when the change takes effect only after a restart.</summary>
        [JsonPropertyName("requiresRestart")]
        public bool RequiresRestart { get; init; }

        /// <summary>
        /// One view per role the adapter reports, in adapter order.
        /// </summary>
        [JsonPropertyName("roles")]
        public required IReadOnlyList<RoleView> Roles { get; init; }
    }

    public sealed class RoleView
    {
        /// <summary>
        /// Lowercased ModelRole name.
        /// </summary>
        [JsonPropertyName("role")]
        public required string Role { get; init; }

        /// <summary>False for roles the web editor can't change — the UI renders those without a
        /// &quot;Change model&quot; control.</summary>
        [JsonPropertyName("editable")]
        public required bool Editable { get; init; }

        /// <summary>True for roles with more than one slot (Fallback) — the UI enables drag-to-reorder.</summary>
        [JsonPropertyName("ordered")]
        public required bool Ordered { get; init; }

        /// <summary>
        /// Lowercased tier enum name from the adapter's state.
        /// </summary>
        [JsonPropertyName("tier")]
        public required string Tier { get; init; }

        /// <summary>
        /// Passed through from the adapter unchanged.
        /// </summary>
        [JsonPropertyName("note")]
        public string? Note { get; init; }

        /// <summary>
        /// Which slot of a multi-slot role the assignment occupies; null for single-slot roles
        /// and roles with no assignment.
        /// </summary>
        [JsonPropertyName("slot")]
        public string? Slot { get; init; }

        /// <summary>The overlay takeover hint rendered under the SubAgent card.</summary>
        [JsonPropertyName("overlayHint")]
        public string? OverlayHint { get; init; }

        /// <summary>The per-role /admin deep link.</summary>
        [JsonPropertyName("advancedHref")]
        public string? AdvancedHref { get; init; }

        /// <summary>
        /// Each ref is split and enriched; refs not found in the inventory fall back to the model
        /// id as display name.
        /// </summary>
        [JsonPropertyName("models")]
        public required IReadOnlyList<RoleModelView> Models { get; init; }
    }

    public sealed class RoleModelView
    {
        [JsonPropertyName("providerId")]
        public required string ProviderId { get; init; }

        [JsonPropertyName("modelId")]
        public required string ModelId { get; init; }

        /// <summary>
        /// Falls back to the model id when the inventory has no entry.
        /// </summary>
        [JsonPropertyName("displayName")]
        public required string DisplayName { get; init; }
    }

    public sealed class SuggestResponse
    {
        /// <summary>
        /// Suggested chain in the orderer's order; a null model is sent as an empty string.
        /// </summary>
        [JsonPropertyName("models")]
        public required IReadOnlyList<ModelRef> Models { get; init; }

        /// <summary>
        /// This controller fills it with zero or one warning; it defaults to empty rather than
        /// null.
        /// </summary>
        [JsonPropertyName("warnings")]
        public IReadOnlyList<string> Warnings { get; init; } = [];
    }

    public sealed class RoleErrorResponse
    {
        /// <summary>
        /// Set by Err for every 400, 404, 422 and 500 this controller returns.
        /// </summary>
        [JsonPropertyName("error")]
        public required string Error { get; init; }
    }
}
