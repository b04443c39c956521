using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using NorvaNo.Contracts.Chat;
using NorvaNo.GatewayServer.Configuration;
using NorvaNo.Logging;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace NorvaNo.GatewayServer.Chat;

///<summary>
/// Per-conversation configuration panel surface: the effective-agent
/// capability advertise, the per-conversation model picker, and the agent-specific
/// turn levers (OpenClaw thinking/speed classes; Hermes tools discovery).
/// </summary>
[ApiController]
[Route("api/chat")]
[Authorize(Policy = "AdminOrLocalSession")]
public sealed class ChatSessionOptionsController : ControllerBase
{
    /// <summary>Reason surfaced to the UI for the thinking/speed advisories.</summary>
    private const string HermesTurnOptionsUnsupportedReason =
        "Reasoning and speed are per-turn OpenClaw chat controls; the Hermes runs API has no per-run reasoning or speed parameters.";

    /// <summary>Accepted thinking-level tokens.</summary>
    private static readonly string[] s_thinkingLevels =
        { "off", "minimal", "low", "medium", "high", "xhigh" };

    /// <summary>Accepted speed tokens.</summary>
    private static readonly string[] s_fastModes = { "fast", "standard", "auto" };

    private IChatSessionService _sessionService;
    private OpenClawChatAdminService _chatAdmin;
    private HermesRunsApi _hermesApi;
    private HermesToolsService _hermesTools;
    private IOptions<GatewayOptions> _options;
    private ILogger<ChatSessionOptionsController> _logger;

    /// <summary>Creates the options/models controller with its collaborating services.</summary>
    public ChatSessionOptionsController(
        IChatSessionService sessionService,
        OpenClawChatAdminService chatAdmin,
        HermesRunsApi hermesApi,
        HermesToolsService hermesTools,
        IOptions<GatewayOptions> options,
        ILogger<ChatSessionOptionsController> logger)
    {
        _sessionService = sessionService;
        _chatAdmin = chatAdmin;
        _hermesApi = hermesApi;
        _hermesTools = hermesTools;
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Per-agent capability advertise (which controls the panel shows) plus the
    /// session's stored model/turn-level overrides. An unknown session returns 404.
    /// </summary>
    [HttpGet("sessions/{id}/chat-controls")]
    public async Task<IActionResult> GetChatControlsAsync(string id, CancellationToken cancellationToken)
    {
        ChatSession? session = await _sessionService.GetSessionAsync(id, cancellationToken).ConfigureAwait(false);
        if (session is null)
        {
            return NotFound();
        }

        string effectiveAgent = ResolveEffectiveAgent(session.AgentId);
        // A session with no stored overrides is given an all-empty default, so the response always
        // carries a non-null Overrides object.
        ChatSessionOverrides overrides = await _sessionService.GetChatOverridesAsync(id, cancellationToken).ConfigureAwait(false)
            ?? new ChatSessionOverrides(null, false, null, null);

        // Hermes reports turn options as unsupported and masks any stored thinking and speed
        // values, plus pending-apply, so a session that was switched from OpenClaw does not show
        // stale levers.
        if (effectiveAgent == "hermes")
        {
            return Ok(new ChatControlsResponse(
                EffectiveAgentId: effectiveAgent,
                SupportsModelOverride: true,
                SupportsTurnOptions: false,
                SupportsToolActivity: true,
                SupportsToolsPanel: true,
                UnsupportedReason: HermesTurnOptionsUnsupportedReason,
                Overrides: new ChatSessionOverridesDto(overrides.Model, false, null, null)));
        }

        return Ok(new ChatControlsResponse(
            EffectiveAgentId: effectiveAgent,
            SupportsModelOverride: true,
            SupportsTurnOptions: true,
            SupportsToolActivity: true,
            SupportsToolsPanel: true,
            UnsupportedReason: null,
            Overrides: new ChatSessionOverridesDto(
                Model: overrides.Model,
                ModelPendingApply: overrides.ModelPendingApply,
                ThinkingLevel: overrides.ThinkingLevel,
                FastMode: overrides.FastMode)));
    }

    /// <summary>
    /// Records the conversation's sticky model override.
    /// Pass <c>null</c> to revert to the agent default.
    /// 404s when no session matches.
    /// </summary>
    [HttpPut("sessions/{id}/model")]
    public async Task<IActionResult> SetSessionModelAsync(
        string id,
        [FromBody] SetSessionModelRequest request,
        CancellationToken cancellationToken)
    {
        ChatSession? session = await _sessionService.GetSessionAsync(id, cancellationToken).ConfigureAwait(false);
        if (session is null)
        {
            return NotFound();
        }

        // Blank or whitespace input is treated as a request to revert to the agent default rather
        // than as an invalid id. The 256-character limit is checked after trimming, so surrounding
        // spaces do not count.
        string? model = string.IsNullOrWhiteSpace(request.Model) ? null : request.Model.Trim();
        if (model is not null && model.Length > 256)
        {
            return BadRequest(new { error = "Model id is too long." });
        }

        if (ResolveEffectiveAgent(session.AgentId) == "hermes")
        {
            return await SetHermesSessionModelAsync(id, model, cancellationToken).ConfigureAwait(false);
        }

        // On OpenClaw the admin service decides whether the change took effect immediately.
        // Applied and PendingReason are echoed back as they come rather than assumed.
        SetModelResult result = await _chatAdmin.SetSessionModelAsync(id, model, cancellationToken).ConfigureAwait(false);
        if (result.Error is not null)
        {
            return BadRequest(new { error = result.Error });
        }

        _logger.LogInformation("Chat session {SessionId} model override -> {Model} (applied={Applied})",
            id, model ?? "(default)", result.Applied);

        return Ok(new SetSessionModelResponse(model, result.Applied, result.PendingReason, result.ResolvedProvider, result.ResolvedModel));
    }

    /// <summary>
    /// Hermes branch: a Hermes session's sticky model is stored on the session.
    /// When the catalog is reachable and the id is unknown, a 400 is returned.
    /// An unreachable catalog degrades to "unverified" rather than blocking the picker.
    /// </summary>
    private async Task<IActionResult> SetHermesSessionModelAsync(
        string id,
        string? model,
        CancellationToken cancellationToken)
    {
        string? pendingReason = null;

        if (model is not null)
        {
            HermesApiResult<IReadOnlyList<HermesModelInfo>> catalog = await _hermesApi.GetModelsAsync(cancellationToken).ConfigureAwait(false);
            if (catalog.Success)
            {
                // Catalog matching is ordinal and case-sensitive on the trimmed id. The 400
                // matters because Hermes itself does not reject unknown ids; a typo would
                // otherwise silently run on the default model.
                if (!catalog.Value.Any(m => string.Equals(m.Id, model, StringComparison.Ordinal)))
                {
                    return BadRequest(new { error =
                        "Hermes does not advertise a model '" + model + "'. Pick one from the Hermes model list (unknown ids are silently ignored by Hermes)." });
                }
            }
            else
            {
                // Only a failed catalog fetch reaches here. The model is still stored, and the
                // reason is surfaced to the picker instead of blocking it.
                pendingReason = "Hermes could not confirm this model id right now; if Hermes doesn't recognize it, the default model is used.";
            }
        }

        // Hermes overrides are always stored with pending-apply false, since nothing further
        // applies them. A false return means the session vanished between the initial lookup and
        // the write, so the endpoint answers 404.
        bool updated = await _sessionService.SetModelOverrideAsync(id, model, false, cancellationToken).ConfigureAwait(false);
        if (!updated)
        {
            return NotFound();
        }

        _logger.LogInformation("Chat session {SessionId} Hermes model override -> {Model}", id, model ?? "(default)");

        // The response reports the model as applied even when the catalog could not verify it. The
        // resolved provider is fixed to "hermes" and the resolved model mirrors the request, which
        // is null when reverting to the default.
        return Ok(new SetSessionModelResponse(model, true, pendingReason, "hermes", model));
    }

    /// <summary>
    /// Records the conversation's sticky per-turn capability levers (thinking / speed).
    /// Only the OpenClaw agent supports them; other agents get 409. Both fields
    /// omitted → sticky clear. Unknown levels → 400.
    /// </summary>
    [HttpPut("sessions/{id}/turn-options")]
    public async Task<IActionResult> SetTurnOptionsAsync(
        string id,
        [FromBody] SetTurnOptionsRequest request,
        CancellationToken cancellationToken)
    {
        ChatSession? session = await _sessionService.GetSessionAsync(id, cancellationToken).ConfigureAwait(false);
        if (session is null)
        {
            return NotFound();
        }

        // The check is "not openclaw" rather than "is hermes", so any effective agent other than
        // openclaw gets 409 with the Hermes wording, even if it is some other agent.
        if (ResolveEffectiveAgent(session.AgentId) != "openclaw")
        {
            return Conflict(new { error = HermesTurnOptionsUnsupportedReason });
        }

        string? thinkingLevel = NormalizeChoice(request.ThinkingLevel);
        // Thinking level is matched case-insensitively because NormalizeChoice lowercases before
        // the ordinal lookup; "High " becomes "high" and is accepted. The error message echoes the
        // raw request value, not the normalized one.
        if (thinkingLevel is not null && !s_thinkingLevels.Contains(thinkingLevel, StringComparer.Ordinal))
        {
            return BadRequest(new { error =
                $"Unknown thinking level '{request.ThinkingLevel}'. Expected one of: {string.Join(", ", s_thinkingLevels)}." });
        }

        // A blank or whitespace-only value normalizes to null, which is stored as a clear rather
        // than rejected. Sending both fields blank clears both sticky levels in one call.
        string? fastMode = NormalizeChoice(request.FastMode);
        if (fastMode is not null && !s_fastModes.Contains(fastMode, StringComparer.Ordinal))
        {
            return BadRequest(new { error =
                $"Unknown speed '{request.FastMode}'. Expected one of: {string.Join(", ", s_fastModes)}." });
        }

        await _sessionService.SetTurnOptionOverridesAsync(id, thinkingLevel, fastMode, cancellationToken).ConfigureAwait(false);

        return NoContent();
    }

    /// <summary>
    /// The OpenClaw model catalog, used by the per-conversation model picker.
    /// </summary>
    [HttpGet("agents/openclaw/models")]
    public async Task<IActionResult> GetOpenClawModelsAsync(CancellationToken cancellationToken)
    {
        ChatModelsResult result = await _chatAdmin.ListModelsAsync(cancellationToken).ConfigureAwait(false);
        return Ok(result);
    }

    /// <summary>
    /// The Hermes catalog: one catalog entry per model row, all on the
    /// single `hermes` provider.
    ///
    /// Any fetch failure degrades to `{ available: false, models: [] }` (200)
    /// rather than an error.
    /// </summary>
    [HttpGet("agents/hermes/models")]
    public async Task<IActionResult> GetHermesModelsAsync(CancellationToken cancellationToken)
    {
        HermesApiResult<IReadOnlyList<HermesModelInfo>> catalog = await _hermesApi.GetModelsAsync(cancellationToken).ConfigureAwait(false);
        if (!catalog.Success)
        {
            HermesApiError error = catalog.Error;
            _logger.LogDebug("Hermes models fetch failed: {Kind} {Message}", error.Kind, error.Message);

            // A catalog failure is still answered with 200 and an empty list so the picker can
            // render an explanation. Unreachable errors get a fixed message; other kinds pass the
            // backend message through.
            return Ok(new ChatModelsResult(
                Available: false,
                Reason: error.Kind == HermesApiFailureKind.Unreachable ? "Hermes is not reachable." : error.Message,
                Models: Array.Empty<ChatModelItem>()));
        }

        // Hermes rows carry only an id, so title, default flag and context window are left null,
        // and every row is offered as pinnable.
        List<ChatModelItem> models = catalog.Value.Select(m => new ChatModelItem(
            Id: m.Id,
            Title: null,
            Provider: "hermes",
            Default: null,
            PinnedSelectable: true,
            ContextWindow: null)).ToList();

        return Ok(new ChatModelsResult(Available: true, Reason: null, Models: models));
    }

    /// <summary>
    /// Per-session tool dropdown. Hermes agents are served by the Hermes tools
    /// service; other agents by the OpenClaw admin service.
    /// </summary>
    [HttpGet("sessions/{id}/tools")]
    public async Task<IActionResult> GetSessionToolsAsync(string id, CancellationToken cancellationToken)
    {
        ChatSession? session = await _sessionService.GetSessionAsync(id, cancellationToken).ConfigureAwait(false);
        if (session is null)
        {
            return NotFound();
        }

        if (ResolveEffectiveAgent(session.AgentId) == "hermes")
        {
            // The Hermes tool list is not scoped to the session id, so every Hermes session sees
            // the same tools.
            SessionToolsResult hermes = await _hermesTools.GetSessionToolsAsync(cancellationToken).ConfigureAwait(false);
            return Ok(hermes);
        }

        SessionToolsResult result = await _chatAdmin.GetSessionToolsAsync(id, cancellationToken).ConfigureAwait(false);
        return Ok(result);
    }

    /// <summary>
    /// The session's own agent id and the configured active agent are combined by AgentSelector.
    /// The options value is read on every call rather than captured once.
    /// </summary>
    private string ResolveEffectiveAgent(string? sessionAgentId)
    {
        return AgentSelector.ResolveEffectiveAgent(sessionAgentId, _options.Value.ActiveAgent);
    }

    private static string? NormalizeChoice(string? value)
    {
        // Choices are trimmed and lowercased with the invariant culture so the ordinal comparison
        // against the lowercase token tables is locale-independent.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToLowerInvariant();
    }

    /// <summary>Per-conversation sticky options.</summary>
    public sealed record ChatSessionOverridesDto(
        string? Model,
        bool ModelPendingApply,
        string? ThinkingLevel,
        string? FastMode);

    /// <summary>Which control clusters an agent supports, plus current overrides.</summary>
    public sealed record ChatControlsResponse(
        string EffectiveAgentId,
        bool SupportsModelOverride,
        bool SupportsTurnOptions,
        bool SupportsToolActivity,
        bool SupportsToolsPanel,
        string? UnsupportedReason,
        ChatSessionOverridesDto Overrides);

    /// <summary>
    /// Body for <see cref="SetSessionModelAsync"/>. Pass <c>null</c> to clear the
    /// per-conversation override and fall back to the agent default.
    /// </summary>
    public sealed record SetSessionModelRequest(string? Model);

    /// <summary>Result echoed back after a sticky model override is recorded.</summary>
    public sealed record SetSessionModelResponse(
        string? Model,
        bool Applied,
        string? PendingReason,
        string? ResolvedProvider,
        string? ResolvedModel);

    /// <summary>
    /// Body for <see cref="SetTurnOptionsAsync"/>. Pass <c>null</c> (or omit) for either
    /// field to clear that sticky level.
    /// </summary>
    public sealed record SetTurnOptionsRequest(
        string? ThinkingLevel,
        string? FastMode);
}
