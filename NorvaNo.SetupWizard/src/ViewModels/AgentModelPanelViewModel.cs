/*
 * Backs one agent's model-selection panel. It builds the provider list once from
 * AgentProviderCatalog, adds local and custom entries, tracks the user's provider, model, key and
 * advanced inputs as observable properties, and derives visibility, validation and summary values
 * from them. Changing the provider resets the panel and then fills AvailableModels from the local
 * descriptor, the curated ModelCatalog or a live ModelCatalogRefreshService fetch, always clearing
 * the selection before replacing the list. ApplyAsync runs the standard, local or advanced path on
 * a background thread and writes through HermesModelService or OpenClawModelService depending on
 * the agent. The fields _modelRefreshInFlight, _liveRefreshedProviders and
 * _providerSelectionVersion let the refresh methods skip overlapping fetches and drop a
 * standard-path result that belongs to an earlier provider selection.
 */
using System.Text;

using CommunityToolkit.Mvvm.ComponentModel;

using NorvaNo.Bootstrap.Core.Agents;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Bootstrap.Core.LocalModels;

namespace NorvaNo.SetupWizard.ViewModels;

public sealed partial class AgentModelPanelViewModel : ObservableObject
{
    /// <summary>
    /// Minimum trimmed key length before a live model fetch is tried; OnApiKeyChanged and both
    /// refresh methods compare against it, so a 19-character key starts no fetch while a
    /// 20-character one does.
    /// </summary>
    private const int MinApiKeyLengthForRefresh = 20;
    private const string CustomProviderDisplayName = "Custom (advanced)";
    /// <summary>
    /// Set for the whole duration of either refresh method and checked at their start, so a second
    /// trigger during a fetch returns at once instead of queueing.
    /// </summary>
    private bool _modelRefreshInFlight;
    /// <summary>
    /// Set once a fetch or catalog lookup has finished for the current provider;
    /// ShowManualModelEntry requires it so the manual id box does not appear before any attempt.
    /// Cleared on each new provider selection.
    /// </summary>
    private bool _fetchAttempted;

    // Testing hook: when NORVANO_VALIDATE_LIVE_MODELS is set, every refresh attempt shows
    // what actually happened - never a silent fallback to the curated catalog.
    private static bool SuppressCatalogFallback => !string.IsNullOrEmpty(
        global::System.Environment.GetEnvironmentVariable("NORVANO_VALIDATE_LIVE_MODELS"));
    /// <summary>
    /// Holds provider ids from the standard path and "custom:provider:baseUrl" keys from the
    /// advanced path that already returned models; compared case-insensitively and cleared when a
    /// different provider is selected.
    /// </summary>
    private readonly HashSet<string> _liveRefreshedProviders = new(StringComparer.OrdinalIgnoreCase);
    private readonly OpenClawInstallMode _openClawMode;
    private readonly IReadOnlyList<string>? _sharedAgentIds;
    private readonly IReadOnlyList<LocalProviderDescriptor> _localProviders;
    /// <summary>
    /// True only while ApplySharedAsync writes properties, so the change handlers those writes fire
    /// return before starting any fetch.
    /// </summary>
    private bool _suppressAutoRefresh;
    /// <summary>
    /// Incremented on every real provider change; a refresh captures it before awaiting and
    /// compares afterward to tell whether its result still belongs to the current selection.
    /// </summary>
    private int _providerSelectionVersion;

    public AgentModelPanelViewModel(
        string agentId,
        string displayName,
        bool isPrimary,
        OpenClawInstallMode openClawMode = OpenClawInstallMode.Unknown,
        IReadOnlyList<string>? sharedAgentIds = null,
        IReadOnlyList<LocalProviderDescriptor>? localProviders = null)
    {
        AgentId = agentId;
        DisplayName = displayName;
        IsPrimary = isPrimary;
        _openClawMode = openClawMode;
        _sharedAgentIds = sharedAgentIds;
        // A null list becomes empty, so BuildProviderOptions can iterate it without a null check.
        _localProviders = localProviders ?? Array.Empty<LocalProviderDescriptor>();
        // The match ignores case, so "Hermes" also routes every apply and entry-building step to
        // the Hermes paths.
        IsHermes = string.Equals(agentId, "hermes", StringComparison.OrdinalIgnoreCase);
        // Default API mode for the advanced inputs, chosen per agent; it is later passed to the
        // services whenever the catalog entry carries no Api value.
        _advancedApiMode = IsHermes ? "chat_completions" : "openai-completions";
        // Built after IsHermes and the shared and local fields are set, because
        // BuildProviderOptions reads them; the list is never rebuilt afterwards.
        AvailableProviders = BuildProviderOptions();
    }

    public string AgentId { get; }
    public string DisplayName { get; }
    public bool IsPrimary { get; }
    public bool IsHermes { get; }
    /// <summary>
    /// Shared mode needs at least two agent ids; a list with a single id behaves like no list.
    /// </summary>
    public bool IsShared => _sharedAgentIds is { Count: > 1 };
    public string TabHeader => DisplayName + " model";
    public IReadOnlyList<ProviderOption> AvailableProviders { get; }

    /// <summary>Live-refresh outcomes are a testing-mode diagnostic; only show them there.</summary>
    public bool ShowDiagnosticLog => SuppressCatalogFallback;

    /// <summary>
    /// Comma-joined ids of every provider the catalog lists for this agent, including the oauth and
    /// aws ones that the dropdown leaves out.
    /// </summary>
    public string SupportedProvidersHint =>
        string.Join(", ", AgentProviderCatalog.GetProviders(AgentId).Select(p => p.Id));

    public string AdvancedApiModeLabel => IsHermes ? "API mode" : "API type";

    public bool ShowEnvVar => IsHermes;

    /// <summary>
    /// Computed anew on each read; the AvailableModels setter raises this name so bindings re-read
    /// it.
    /// </summary>
    public IReadOnlyList<string> AvailableModelNames =>
        AvailableModels.Select(m => m.DisplayName).ToList();

    /// <summary>
    /// Null for index -1 or for any index past the current list, such as an index left over after a
    /// shorter list arrives.
    /// </summary>
    private OpenClawModelEntry? SelectedModelEntry =>
        SelectedModelIndex >= 0 && SelectedModelIndex < AvailableModels.Count
            ? AvailableModels[SelectedModelIndex]
            : null;

    private AgentProviderInfo? SelectedProviderInfo => SelectedProvider?.Info;

    public bool IsCustomSelected => SelectedProvider?.IsCustom == true;
    public bool ShowKeyField => SelectedProviderInfo?.RequiresKey == true;
    public bool ShowBaseUrlField => SelectedProviderInfo?.NeedsBaseUrl == true;
    /// <summary>
    /// Whether the inputs needed to fetch models are present: for base-URL providers only a
    /// non-blank base URL counts and the key is not checked, otherwise a key is needed only when
    /// RequiresKey is set. False when nothing or the custom option (Info null) is selected.
    /// </summary>
    public bool KeyProvided => SelectedProviderInfo is { } info
        && (!info.NeedsBaseUrl
            ? (!info.RequiresKey || !string.IsNullOrWhiteSpace(ApiKey))
            : !string.IsNullOrWhiteSpace(AdvancedBaseUrl));

    /// <summary>
    /// Case-insensitive match on the provider's Auth value; the same test also sends
    /// RefreshSelectedProviderModelsAsync to the curated catalog instead of a live fetch.
    /// </summary>
    public bool ShowCliAuthNote => SelectedProviderInfo is { } info
        && (string.Equals(info.Auth, "oauth", StringComparison.OrdinalIgnoreCase)
            || string.Equals(info.Auth, "aws", StringComparison.OrdinalIgnoreCase));

    public string? CliAuthNote => ShowCliAuthNote
        ? SelectedProvider!.DisplayName + " signs in through the " + DisplayName + " CLI - authenticate it there and NorvaNo will use that session. Enter the model id to use below."
        : null;

    /// <summary>
    /// For a standard provider the dropdown needs KeyProvided and a non-empty list; the custom
    /// option has its own dropdown that ignores KeyProvided.
    /// </summary>
    public bool ShowModelDropdown => !IsCustomSelected && KeyProvided && AvailableModels.Count > 0;
    public bool ShowCustomModelDropdown => IsCustomSelected && AvailableModels.Count > 0;
    /// <summary>
    /// The manual box appears only after a finished attempt left the list empty and no load is
    /// running, so it never flashes while models are being fetched.
    /// </summary>
    public bool ShowManualModelEntry => !IsCustomSelected && KeyProvided && !IsLoadingModels
                                         && _fetchAttempted && AvailableModels.Count == 0;

    /// <summary>First page's key box edits the standard-mode key field; advanced mode has its own.</summary>
    public string EffectiveKey
    {
        // One binding reads and writes whichever key field the current mode uses, so toggling
        // AdvancedEnabled switches the backing value without copying it across.
        get => AdvancedEnabled ? AdvancedKey : ApiKey;
        set
        {
            if (AdvancedEnabled)
                AdvancedKey = value;
            else
                ApiKey = value;
        }
    }

    /// <summary>
    /// The catalog-level id ApplySharedAsync matches on, so another panel can pass this value to
    /// select the same provider here.
    /// </summary>
    public string? SelectedCatalogId => SelectedProviderInfo is { } info ? CurationId(info) : null;

    public string? SelectedProviderModelId
    {
        get
        {
            // A picked dropdown entry wins over the manual box; its id loses a leading "provider/"
            // segment, so "acme/model-a" under provider "acme" yields "model-a".
            var entry = SelectedModelEntry;
            if (entry != null)
                return StripProviderPrefix(entry.Id, SelectedProviderInfo?.Id ?? string.Empty);
            // Without an entry the trimmed manual text is used, and blank text gives null.
            var manual = ManualModelId.Trim();
            return manual.Length > 0 ? manual : null;
        }
    }

    public string? ProviderKeyId
    {
        get
        {
            // Advanced mode takes the typed id, standard mode the selected provider's id; "acme"
            // yields "providers/acme/apiKey", and a blank or missing id yields null.
            var provider = AdvancedEnabled
                ? AdvancedProviderId.Trim()
                : SelectedProviderInfo?.Id;
            return string.IsNullOrWhiteSpace(provider) ? null : $"providers/{provider}/apiKey";
        }
    }

    public string? AdvancedValidationMessage
    {
        get
        {
            // Returns null whenever advanced mode is off. Otherwise checks run in a fixed order
            // and only the first failure is returned: provider id, catalog support, base URL when
            // needed, model id, then key when required; null means the inputs are valid.
            if (!AdvancedEnabled)
                return null;
            var provider = AdvancedProviderId.Trim();
            if (provider.Length == 0)
                return "Enter a provider id.";
            // The lookup uses this agent's catalog, so a provider that only another agent supports
            // still fails here.
            var info = AgentProviderCatalog.Find(AgentId, provider);
            if (info == null)
                return DisplayName + " does not support provider '" + provider + "'.";
            if (info.NeedsBaseUrl && AdvancedBaseUrl.Trim().Length == 0)
                return "Provider '" + provider + "' requires a base URL.";
            if (AdvancedModelId.Trim().Length == 0)
                return "Enter a model id.";
            if (info.RequiresKey && AdvancedKey.Trim().Length == 0)
                return "Enter an API key.";
            return null;
        }
    }

    private bool HasModelSelection => SelectedModelEntry != null || !string.IsNullOrWhiteSpace(ManualModelId);

    public bool IsComplete
    {
        get
        {
            // Standard mode never counts as complete with the custom option selected; a key is
            // required only for RequiresKey providers, and the base URL is not checked here.
            if (!AdvancedEnabled)
                return SelectedProvider != null && !IsCustomSelected && HasModelSelection
                       && (SelectedProviderInfo?.RequiresKey != true || !string.IsNullOrWhiteSpace(ApiKey));
            // Advanced mode is complete exactly when validation reports no message.
            return AdvancedValidationMessage == null;
        }
    }

    public string SummaryText
    {
        get
        {
            // Produces "provider/model" text from the advanced inputs first, then from a selected
            // entry, then from the provider plus manual id; otherwise "(incomplete)" when a
            // provider is chosen and "(none)" when not.
            if (AdvancedEnabled)
            {
                var provider = AdvancedProviderId.Trim();
                var model = AdvancedModelId.Trim();
                return provider.Length > 0 && model.Length > 0 ? $"{provider}/{model}" : "(incomplete)";
            }
            var entry = SelectedModelEntry;
            // The prefix is stripped before re-joining so an entry id "acme/m1" under provider
            // "acme" prints "acme/m1" rather than "acme/acme/m1".
            if (entry != null)
                return entry.Provider + "/" + StripProviderPrefix(entry.Id, entry.Provider);
            var providerId = SelectedProviderInfo?.Id;
            var manual = ManualModelId.Trim();
            if (providerId != null && manual.Length > 0)
                return providerId + "/" + manual;
            return SelectedProvider != null ? "(incomplete)" : "(none)";
        }
    }

    public string? SelectedProviderGuide => SelectedProviderInfo?.ApiKeyGuide;
    public string? SelectedProviderUrl => SelectedProviderInfo?.ApiKeyUrl;

    /// <summary>Apply this panel on a background thread (applies are process/file heavy).</summary>
    public async Task<(bool Ok, string? Error)> ApplyAsync()
    {
        // Clears the previous error and raises IsApplying before the work starts, so bound UI
        // reflects a running apply.
        ApplyError = null;
        IsApplying = true;
        try
        {
            // Apply runs on the thread pool; ConfigureAwait(true) resumes on the captured context
            // before ApplyError and IsApplying are set.
            var result = await Task.Run(Apply).ConfigureAwait(true);
            if (!result.Ok)
                ApplyError = result.Error;
            return result;
        }
        catch (Exception ex)
        {
            // An exception from Apply is reported in the same (false, message) form as an ordinary
            // failure rather than rethrown.
            ApplyError = ex.Message;
            return (false, ex.Message);
        }
        finally
        {
            // Cleared in finally, so success, failure and exception all end the busy state.
            IsApplying = false;
        }
    }

    /// <summary>
    /// Apply a shared-mode run: select the shared provider, model id and key in standard mode
    /// without triggering model refreshes, then apply this panel.
    /// </summary>
    public async Task<(bool Ok, string? Error)> ApplySharedAsync(string catalogId, string providerModelId, string? apiKey)
    {
        // Matches on CurationId, the value SelectedCatalogId exposes, so a catalog id taken from
        // another panel finds this agent's option even when the two agents' provider Id values
        // differ.
        var option = AvailableProviders.FirstOrDefault(o =>
            o.Info != null && string.Equals(CurationId(o.Info), catalogId, StringComparison.OrdinalIgnoreCase));
        // In shared mode the list holds only providers every shared agent supports, so a miss here
        // means this agent cannot take the chosen provider.
        if (option == null)
            return (false, DisplayName + " does not support this provider.");

        // Suppression covers the property writes below, whose change handlers would otherwise
        // start fetches.
        _suppressAutoRefresh = true;
        try
        {
            // Must come before the EffectiveKey write so the key lands in ApiKey, the field
            // ApplyStandard reads.
            AdvancedEnabled = false;
            // Selecting a different provider clears ApiKey and ManualModelId in
            // OnSelectedProviderChanged, which is why both are assigned only after this line.
            SelectedProvider = option;
            ManualModelId = providerModelId;
            EffectiveKey = apiKey ?? string.Empty;
        }
        finally
        {
            // Reset in finally so a setter that throws cannot leave auto-refresh switched off for
            // later user edits.
            _suppressAutoRefresh = false;
        }

        return await ApplyAsync().ConfigureAwait(true);
    }

    private (bool Ok, string? Error) Apply()
    {
        if (!AdvancedEnabled)
            return ApplyStandard();
        return ApplyAdvanced();
    }

    private (bool Ok, string? Error) ApplyStandard()
    {
        var info = SelectedProviderInfo;
        if (info == null)
            return (false, "Select a provider.");

        var provider = info.Id;
        string modelId;
        var entry = SelectedModelEntry;
        // Hermes keeps the entry id as stored, which BuildEntriesForProvider already set to the
        // provider-native id; other agents drop the "provider/" prefix because the OpenClaw path
        // joins it back on when the model is set.
        if (entry != null)
            modelId = IsHermes ? entry.Id : StripProviderPrefix(entry.Id, provider);
        else
        {
            modelId = ManualModelId.Trim();
        }
        // Reached with no dropdown entry and a blank manual box.
        if (modelId.Length == 0)
            return (false, "Select or enter a model.");

        // Local providers carry their own Ollama-native / OpenAI-compatible wiring.
        if (SelectedProvider?.Local is { } local)
            return ApplyLocal(local, modelId);

        // The key check comes after the local branch because local providers are keyless.
        if (info.RequiresKey && string.IsNullOrWhiteSpace(ApiKey))
            return (false, "Enter an API key.");

        // In standard mode AdvancedBaseUrl also backs the base URL box shown for NeedsBaseUrl
        // providers.
        var baseUrl = AdvancedBaseUrl.Trim();
        // A blank key becomes null, which later skips the separate key write.
        var apiKey = string.IsNullOrWhiteSpace(ApiKey) ? null : ApiKey.Trim();

        if (IsHermes)
        {
            // When HermesModelService.FindProvider returns an entry, its Provider, BaseUrl and
            // ApiMode are used with the typed key (empty when none); otherwise the advanced setter
            // gets the typed base URL and current API mode with no env var.
            var entryProvider = HermesModelService.FindProvider(provider);
            return entryProvider == null
                ? HermesModelService.SetModelAdvanced(provider, modelId, apiKey, baseUrl, AdvancedApiMode, null)
                : HermesModelService.SetModel(entryProvider.Provider, modelId, apiKey ?? string.Empty,
                    entryProvider.BaseUrl ?? string.Empty, entryProvider.ApiMode);
        }

        // Base-URL providers are written as a custom provider with the model id passed twice; the
        // catalog's Api value takes precedence over AdvancedApiMode when present.
        if (info.NeedsBaseUrl)
            return OpenClawModelService.SetCustomProvider(
                provider, baseUrl, info.Api ?? AdvancedApiMode, modelId, modelId, apiKey, _openClawMode);

        // The model is written before the key, so a key failure leaves the new model already set;
        // the key is written only when one was typed.
        var (ok, error) = OpenClawModelService.SetModel(provider + "/" + modelId, _openClawMode);
        if (!ok)
            return (false, "Failed to set model: " + error);
        if (apiKey != null)
        {
            var (keyOk, keyError) = OpenClawModelService.SetApiKey(provider, apiKey, _openClawMode);
            if (!keyOk)
                return (false, "Failed to set API key: " + keyError);
        }
        return (true, null);
    }

    private (bool Ok, string? Error) ApplyLocal(LocalProviderDescriptor local, string model)
    {
        // Recommended context size from the descriptor model whose id matches case-insensitively,
        // or null when none matches.
        var recommended = local.Models.FirstOrDefault(m => string.Equals(m.Id, model, StringComparison.OrdinalIgnoreCase))
            ?.RecommendedNumCtx;

        if (IsHermes)
        {
            // Hermes talks chat-completions, so an Ollama daemon is reached through its /v1 endpoint.
            var baseUrl = local.Kind == LocalProviderKind.Ollama ? local.BaseUrl + "/v1" : local.BaseUrl;
            return HermesModelService.SetLocalModel(model, baseUrl, "ollama-local", recommended);
        }

        // Non-Ollama kinds are written with the "openai-completions" API type and the literal
        // "${LOCALFASTPATH_API_KEY}" string as key; Ollama kinds use the "ollama" type with
        // "ollama-local".
        return local.Kind != LocalProviderKind.Ollama
            ? OpenClawModelService.SetLocalMainModel(
                local.ProviderId, local.BaseUrl, "openai-completions", model, "${LOCALFASTPATH_API_KEY}", _openClawMode)
            : OpenClawModelService.SetLocalMainModel(
                local.ProviderId, local.BaseUrl, "ollama", model, "ollama-local", _openClawMode);
    }

    private (bool Ok, string? Error) ApplyAdvanced()
    {
        // Reuses the validation the panel displays, so an apply cannot go through with inputs the
        // panel reports as invalid.
        var validation = AdvancedValidationMessage;
        if (validation != null)
            return (false, validation);

        var provider = AdvancedProviderId.Trim();
        var model = AdvancedModelId.Trim();
        var baseUrl = AdvancedBaseUrl.Trim();
        var apiKey = string.IsNullOrWhiteSpace(AdvancedKey) ? null : AdvancedKey.Trim();

        if (IsHermes)
        {
            // Only the Hermes path takes an env var name; blank input becomes null.
            var envVar = string.IsNullOrWhiteSpace(AdvancedEnvVar) ? null : AdvancedEnvVar.Trim();
            return HermesModelService.SetModelAdvanced(provider, model, apiKey, baseUrl, AdvancedApiMode, envVar);
        }

        // OpenClaw only accepts providers its catalog knows; base-URL providers go in as custom providers.
        var info = AgentProviderCatalog.Find(AgentId, provider);
        if (info == null)
            return (false, DisplayName + " does not support provider '" + provider + "'.");

        if (info.NeedsBaseUrl)
            return OpenClawModelService.SetCustomProvider(
                provider, baseUrl, info.Api ?? AdvancedApiMode, model, model, apiKey, _openClawMode);

        // Same order as the standard path: model first, then the key only when one was typed.
        var (ok, error) = OpenClawModelService.SetModel(provider + "/" + model, _openClawMode);
        if (!ok)
            return (false, "Failed to set model: " + error);
        if (apiKey != null)
        {
            var (keyOk, keyError) = OpenClawModelService.SetApiKey(provider, apiKey, _openClawMode);
            if (!keyOk)
                return (false, "Failed to set API key: " + keyError);
        }
        return (true, null);
    }

    /// <summary>Strips a leading "provider/" segment, case-insensitively (ids come back case-mixed).</summary>
    private static string StripProviderPrefix(string id, string provider)
    {
        // An id "Acme/m1" with provider "acme" returns "m1"; an id without the prefix comes back
        // unchanged.
        var prefix = provider + "/";
        return id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? id[prefix.Length..] : id;
    }

    /// <summary>
    /// Provider choices ordered by rank then name. In shared mode only providers every shared agent
    /// supports are offered, without local or custom entries.
    /// </summary>
    private IReadOnlyList<ProviderOption> BuildProviderOptions()
    {
        // Null outside shared mode, which also enables the local and custom entries below.
        var sharedCatalogIds = IsShared ? BuildSharedCatalogIds() : null;
        // oauth and aws providers are never offered; in shared mode a provider also has to be
        // shareable and have a curation id present for every shared agent.
        var ranked = AgentProviderCatalog.GetProviders(AgentId)
            .Where(info => !string.Equals(info.Auth, "oauth", StringComparison.OrdinalIgnoreCase)
                           && !string.Equals(info.Auth, "aws", StringComparison.OrdinalIgnoreCase))
            .Where(info => sharedCatalogIds == null
                           || (IsShareable(info) && sharedCatalogIds.Contains(CurationId(info))))
            .Select(info => (Rank: ProviderRank(CurationId(info)),
                Option: new ProviderOption { DisplayName = info.DisplayName, Info = info }))
            .ToList();

        if (sharedCatalogIds == null)
        {
            // Each local endpoint becomes a keyless option with strategy "none"; rank 3 places it
            // after the three ranked ids (0 to 2) and before all other providers (4).
            foreach (var local in _localProviders)
            {
                var localInfo = new AgentProviderInfo
                {
                    Id = local.ProviderId,
                    DisplayName = local.DisplayName,
                    Auth = "custom",
                    Strategy = "none"
                };
                ranked.Add((3, new ProviderOption { DisplayName = local.DisplayName, Info = localInfo, Local = local }));
            }
        }

        // The custom entry gets int.MaxValue so it sorts last, and it is omitted in shared mode.
        if (sharedCatalogIds == null && AgentProviderCatalog.SupportsCustom(AgentId))
            ranked.Add((int.MaxValue, new ProviderOption { DisplayName = CustomProviderDisplayName, Info = null }));

        // Equal ranks are ordered by display name, ignoring case.
        return ranked
            .OrderBy(x => x.Rank)
            .ThenBy(x => x.Option.DisplayName, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.Option)
            .ToList();
    }

    private HashSet<string> BuildSharedCatalogIds()
    {
        // Starts from the first agent's set and intersects each later set into it; IsShared
        // guarantees at least two ids, so perAgent[0] exists.
        var perAgent = _sharedAgentIds!.Select(CatalogIdsFor).ToList();
        var shared = perAgent[0];
        for (var i = 1; i < perAgent.Count; i++)
            shared.IntersectWith(perAgent[i]);
        return shared;

        static HashSet<string> CatalogIdsFor(string agentId) =>
            AgentProviderCatalog.GetProviders(agentId)
                .Where(IsShareable)
                .Select(CurationId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Providers that can be configured the same way for several agents: no base URL, no CLI sign-in.</summary>
    private static bool IsShareable(AgentProviderInfo info) =>
        !info.NeedsBaseUrl
        && !string.Equals(info.Auth, "oauth", StringComparison.OrdinalIgnoreCase)
        && !string.Equals(info.Auth, "aws", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lower ranks sort first; every id outside the three listed gets 4, placing it after local
    /// providers at 3.
    /// </summary>
    private static int ProviderRank(string catalogId) => catalogId.ToLowerInvariant() switch
    {
        "openai" => 0,
        "anthropic" => 1,
        "google" => 2,
        _ => 4
    };

    private static bool SameProviderSelection(ProviderOption? current, ProviderOption? previous)
    {
        // Two options count as the same choice when they are the same object, both custom, or
        // share local status and an Info id compared case-insensitively; a null on only one side
        // differs.
        if (ReferenceEquals(current, previous))
            return true;
        if (current == null || previous == null)
            return false;
        if (current.IsCustom || previous.IsCustom)
            return current.IsCustom && previous.IsCustom;
        return current.IsLocal == previous.IsLocal
               && string.Equals(current.Info?.Id, previous.Info?.Id, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The generated setter raises each listed name, so every derived property that reads this
    /// field is re-evaluated by bindings; leaving a name off this list would leave that value stale
    /// on screen.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustomSelected))]
    [NotifyPropertyChangedFor(nameof(ShowKeyField))]
    [NotifyPropertyChangedFor(nameof(ShowBaseUrlField))]
    [NotifyPropertyChangedFor(nameof(ShowCliAuthNote))]
    [NotifyPropertyChangedFor(nameof(CliAuthNote))]
    [NotifyPropertyChangedFor(nameof(KeyProvided))]
    [NotifyPropertyChangedFor(nameof(ShowModelDropdown))]
    [NotifyPropertyChangedFor(nameof(ShowCustomModelDropdown))]
    [NotifyPropertyChangedFor(nameof(ShowManualModelEntry))]
    [NotifyPropertyChangedFor(nameof(SelectedProviderGuide))]
    [NotifyPropertyChangedFor(nameof(SelectedProviderUrl))]
    [NotifyPropertyChangedFor(nameof(IsComplete))]
    [NotifyPropertyChangedFor(nameof(SummaryText))]
    private ProviderOption? _selectedProvider;

    /// <summary>
    /// -1 means no model chosen; SelectedModelEntry turns it, and any out-of-range index, into
    /// null.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsComplete))]
    [NotifyPropertyChangedFor(nameof(SummaryText))]
    private int _selectedModelIndex = -1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(KeyProvided))]
    [NotifyPropertyChangedFor(nameof(ShowModelDropdown))]
    [NotifyPropertyChangedFor(nameof(ShowManualModelEntry))]
    [NotifyPropertyChangedFor(nameof(IsComplete))]
    private string _apiKey = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AvailableModelNames))]
    [NotifyPropertyChangedFor(nameof(ShowModelDropdown))]
    [NotifyPropertyChangedFor(nameof(ShowCustomModelDropdown))]
    [NotifyPropertyChangedFor(nameof(ShowManualModelEntry))]
    private IReadOnlyList<OpenClawModelEntry> _availableModels = Array.Empty<OpenClawModelEntry>();

    /// <summary>
    /// Fills the dropdown straight from the local descriptor with no fetch, marks the attempt done,
    /// and moves the selection from the first entry to the recommended model when a
    /// case-insensitive id match exists.
    /// </summary>
    private void PopulateLocalModels(LocalProviderDescriptor descriptor)
    {
        var entries = descriptor.Models.Select(m => new OpenClawModelEntry
        {
            Id = m.Id,
            Provider = descriptor.ProviderId,
            DisplayName = m.DisplayName
        }).ToList();

        _fetchAttempted = true;
        SetAvailableModels(entries);
        var recommended = descriptor.RecommendedModelId;
        if (recommended is { Length: > 0 })
        {
            var index = entries.FindIndex(e => string.Equals(e.Id, recommended, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
                SelectedModelIndex = index;
        }
        // Raised explicitly because _fetchAttempted is a plain field whose change notifies nothing
        // by itself.
        OnPropertyChanged(nameof(ShowModelDropdown));
        OnPropertyChanged(nameof(ShowManualModelEntry));
    }

    /// <summary>Replaces the model list, clearing the selection first and then selecting the first entry.</summary>
    private void SetAvailableModels(IReadOnlyList<OpenClawModelEntry> models)
    {
        // Clearing first means the later write of 0 is a real change even when the index was
        // already 0, so the new selection is always announced.
        SelectedModelIndex = -1;
        AvailableModels = models;
        if (models.Count > 0)
            SelectedModelIndex = 0;
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsComplete))]
    [NotifyPropertyChangedFor(nameof(SummaryText))]
    private string _manualModelId = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowManualModelEntry))]
    private bool _isLoadingModels;

    [ObservableProperty]
    private string _diagnosticLog = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsComplete))]
    [NotifyPropertyChangedFor(nameof(AdvancedValidationMessage))]
    [NotifyPropertyChangedFor(nameof(SummaryText))]
    private bool _advancedEnabled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsComplete))]
    [NotifyPropertyChangedFor(nameof(AdvancedValidationMessage))]
    [NotifyPropertyChangedFor(nameof(SummaryText))]
    private string _advancedProviderId = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsComplete))]
    [NotifyPropertyChangedFor(nameof(AdvancedValidationMessage))]
    [NotifyPropertyChangedFor(nameof(SummaryText))]
    private string _advancedModelId = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(KeyProvided))]
    [NotifyPropertyChangedFor(nameof(ShowModelDropdown))]
    [NotifyPropertyChangedFor(nameof(ShowManualModelEntry))]
    [NotifyPropertyChangedFor(nameof(IsComplete))]
    [NotifyPropertyChangedFor(nameof(AdvancedValidationMessage))]
    private string _advancedBaseUrl = string.Empty;

    /// <summary>
    /// Set by the constructor per agent, so it has no field initializer.
    /// </summary>
    [ObservableProperty]
    private string _advancedApiMode;

    [ObservableProperty]
    private string _advancedEnvVar = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsComplete))]
    [NotifyPropertyChangedFor(nameof(AdvancedValidationMessage))]
    private string _advancedKey = string.Empty;

    /// <summary>Error from the last <see cref="ApplyAsync"/>, if it failed.</summary>
    [ObservableProperty]
    private string? _applyError;

    [ObservableProperty]
    private bool _isApplying;

    /// <summary>
    /// The last option that caused a reset; SameProviderSelection compares against it so a repeat
    /// of the same choice changes nothing.
    /// </summary>
    private ProviderOption? _resetProvider;

    partial void OnSelectedProviderChanged(ProviderOption? value)
    {
        // A null selection leaves the existing inputs and model list as they are.
        if (value == null)
            return;
        if (SameProviderSelection(value, _resetProvider))
            return; // synthetic SelectionChanged re-announce of an unchanged selection
        _resetProvider = value;
        // The bump makes an in-flight standard refresh discard its result and start a new fetch
        // for this provider.
        _providerSelectionVersion++;
        _liveRefreshedProviders.Clear();
        _fetchAttempted = false;

        // Resets the standard inputs, diagnostics and model list so nothing from the previous
        // provider carries over into the new one.
        ApiKey = string.Empty;
        ManualModelId = string.Empty;
        AdvancedBaseUrl = string.Empty;
        DiagnosticLog = string.Empty;
        SetAvailableModels(Array.Empty<OpenClawModelEntry>());
        OnPropertyChanged(nameof(ShowManualModelEntry));

        if (value.IsCustom)
        {
            // Custom needs a base URL; the advanced inputs are the natural home for it.
            AdvancedEnabled = true;
            return;
        }

        // Non-custom providers always return to standard mode, even if advanced mode was on
        // before.
        AdvancedEnabled = false;
        if (value.IsLocal)
        {
            // Local endpoints are keyless and return a bounded, typed model list up front -
            // no catalog fallback or key-gated refresh appropriate for cloud providers.
            PopulateLocalModels(value.Local!);
            return;
        }
        // Keyless providers without a base URL fetch immediately; keyed or base-URL providers wait
        // for their key or URL handlers.
        if (KeyProvided)
            _ = RefreshSelectedProviderModelsAsync();
    }

    partial void OnSelectedModelIndexChanged(int value)
    {
        // In advanced mode a dropdown pick is copied into AdvancedModelId, the field ApplyAdvanced
        // reads; Hermes keeps the id as stored, other agents drop the typed provider's prefix.
        if (AdvancedEnabled)
        {
            var entry = SelectedModelEntry;
            if (entry != null)
                AdvancedModelId = IsHermes ? entry.Id : StripProviderPrefix(entry.Id, AdvancedProviderId.Trim());
        }
    }

    partial void OnApiKeyChanged(string value)
    {
        // Fires once the trimmed key reaches 20 characters; later keystrokes call again, but the
        // in-flight flag and the dedupe set stop repeated fetches.
        if (value.Trim().Length >= MinApiKeyLengthForRefresh)
            _ = RefreshSelectedProviderModelsAsync();
    }

    partial void OnAdvancedProviderIdChanged(string value) => _ = TryDiscoverCustomModelsAsync();

    partial void OnAdvancedBaseUrlChanged(string value)
    {
        // In advanced mode the edit goes to custom discovery; otherwise it reaches the standard
        // refresh once KeyProvided holds, which for base-URL providers means a non-blank URL.
        if (AdvancedEnabled)
            _ = TryDiscoverCustomModelsAsync();
        else if (KeyProvided)
            _ = RefreshSelectedProviderModelsAsync();
    }

    partial void OnAdvancedKeyChanged(string value) => _ = TryDiscoverCustomModelsAsync();

    /// <summary>
    /// Dedicated path for the advanced/Custom panel: re-fetches /models whenever the user
    /// edits the provider id, base URL or key, so the dropdown tracks what the typed endpoint
    /// actually serves instead of a stale configured-catalog entry.
    /// Runs independent of the non-custom path's one-per-provider attempt cap.
    /// </summary>
    internal async Task TryDiscoverCustomModelsAsync(CancellationToken ct = default)
    {
        // Does nothing in standard mode or during ApplySharedAsync's property writes.
        if (_suppressAutoRefresh || !AdvancedEnabled)
            return;

        var providerId = AdvancedProviderId.Trim();
        var info = AgentProviderCatalog.Find(AgentId, providerId);
        // Unknown providers and the "none" strategy have nothing to fetch.
        if (info == null || string.Equals(info.Strategy, "none", StringComparison.OrdinalIgnoreCase))
            return;

        var baseUrl = AdvancedBaseUrl.Trim();
        if (info.NeedsBaseUrl && baseUrl.Length == 0)
            return;

        var key = AdvancedKey.Trim();
        // Keyed providers wait until the key reaches the same 20-character minimum as the standard
        // path.
        if (info.RequiresKey && key.Length < MinApiKeyLengthForRefresh)
            return;

        // The dedupe key combines provider and base URL, so "acme" with base URL X gives
        // "custom:acme:X"; changing the URL allows a new fetch, changing only the key does not
        // once a fetch has succeeded.
        var dedupeKey = "custom:" + providerId + ":" + baseUrl;
        if (_liveRefreshedProviders.Contains(dedupeKey) || _modelRefreshInFlight)
            return;

        _modelRefreshInFlight = true;
        IsLoadingModels = true;
        try
        {
            var outcome = await ModelCatalogRefreshService.RefreshProviderAsync(
                info,
                CurationId(info),
                key.Length > 0 ? key : null,
                baseUrl.Length > 0 ? baseUrl : null,
                ct).ConfigureAwait(true);
            // An empty result keeps the current list and does not record the dedupe key, so a
            // later edit retries.
            if (outcome.Provider.Models.Count > 0)
            {
                _liveRefreshedProviders.Add(dedupeKey);
                // Rebuilding the collection resets the selection first, so the combo
                // always reports the clearing change before the fresh items arrive.
                SelectedModelIndex = -1;
                AvailableModels = BuildEntriesForProvider(outcome.Provider, providerId);
            }
        }
        finally
        {
            _modelRefreshInFlight = false;
            IsLoadingModels = false;
        }
    }

    /// <summary>
    /// Fetch the selected provider's live /models and replace the dropdown list, matching the key-type
    /// contract: OAuth/CLI-routed/none always use the catalog, 20+ chars of API key is required for
    /// key-fetchable strategies, and the result is cached per provider for the session.
    /// </summary>
    internal async Task RefreshSelectedProviderModelsAsync(CancellationToken ct = default)
    {
        // Returns early for no provider, the custom option, missing inputs, or during
        // ApplySharedAsync's property writes.
        if (_suppressAutoRefresh || SelectedProviderInfo is not { } info || IsCustomSelected || !KeyProvided)
            return;

        // Non-fetchable strategies and CLI-signed-in providers use the curated catalog.
        if (string.Equals(info.Strategy, "none", StringComparison.OrdinalIgnoreCase) || ShowCliAuthNote)
        {
            ApplyCatalogFallback(info);
            return;
        }
        // Base-URL providers skip the length check because KeyProvided already required their URL.
        if (info.RequiresKey && !info.NeedsBaseUrl && ApiKey.Trim().Length < MinApiKeyLengthForRefresh)
            return;

        // Keyed by provider id only, so after one live success the provider is not fetched again
        // until another provider is selected and the set is cleared.
        if (_liveRefreshedProviders.Contains(info.Id) || _modelRefreshInFlight)
            return;

        var key = ApiKey.Trim();
        var baseUrl = AdvancedBaseUrl.Trim();
        // The builder exists only in diagnostic mode; appends and the final read both lock on it.
        var diag = ShowDiagnosticLog ? new StringBuilder() : null;
        Action<string>? log = diag == null ? null : line => { lock (diag) diag.AppendLine(line); };
        log?.Invoke($"=== {info.Id}: live /models validation ===");
        // Captured before the await so the result can be matched against the selection that
        // requested it.
        var selectionVersion = _providerSelectionVersion;

        _modelRefreshInFlight = true;
        IsLoadingModels = true;
        try
        {
            var outcome = await ModelCatalogRefreshService.RefreshProviderAsync(
                info,
                CurationId(info),
                key.Length > 0 ? key : null,
                baseUrl.Length > 0 ? baseUrl : null,
                ct,
                log).ConfigureAwait(true);

            // A provider chosen while this fetch ran gets its own fetch in finally; this result is dropped.
            if (selectionVersion != _providerSelectionVersion)
                return;

            // Only a live result is recorded, so a catalog-only outcome leaves the provider
            // eligible for another attempt.
            if (outcome.FromLive)
                _liveRefreshedProviders.Add(info.Id);

            // A "refreshed" list with nothing in it is not a refresh (fetch hiccup, empty
            // catalogue) - treat it exactly like a failed fetch: catalogue fallback below.
            var usable = outcome.Provider.Models.Count > 0
                         && (!SuppressCatalogFallback || outcome.FromLive);
            log?.Invoke($"→ result: FromLive={outcome.FromLive}, curated={outcome.Provider.Models.Count}, " +
                        (usable ? $"showing {outcome.Provider.Models.Count} model(s) in the dropdown."
                                : "showing the manual model-id box (catalog fallback suppressed)."));
            if (usable)
                ApplyRefreshedProvider(info.Id, outcome.Provider);
            else
                SetAvailableModels(Array.Empty<OpenClawModelEntry>());
        }
        finally
        {
            _modelRefreshInFlight = false;
            IsLoadingModels = false;
            // If the provider changed during the fetch, a new refresh starts now that the
            // in-flight flag is clear, since triggers from the new selection were blocked by it;
            // otherwise the attempt is recorded and diagnostics published.
            if (selectionVersion != _providerSelectionVersion)
            {
                _ = RefreshSelectedProviderModelsAsync();
            }
            else
            {
                _fetchAttempted = true;
                if (diag != null) // publish the captured fetch even if the outcome message never lands
                    lock (diag) DiagnosticLog = diag.ToString();
                OnPropertyChanged(nameof(ShowManualModelEntry));
            }
        }
    }

    /// <summary>
    /// CatalogId when it is non-blank, otherwise the provider's own Id.
    /// </summary>
    private static string CurationId(AgentProviderInfo info) =>
        !string.IsNullOrWhiteSpace(info.CatalogId) ? info.CatalogId! : info.Id;

    /// <summary>
    /// Curated-catalog models for no-key-fetchable outcomes (CLI-routed OpenAI/Anthropic, and the
    /// none strategy). For providers with no curated entry, falls through to the manual model id
    /// box instead of an empty dropdown.
    /// </summary>
    private void ApplyCatalogFallback(AgentProviderInfo info)
    {
        try
        {
            if (ShowDiagnosticLog)
            {
                DiagnosticLog = $"=== {info.Id}: no live /models fetch ===\n" +
                                $"strategy '{info.Strategy}'{(ShowCliAuthNote ? "/auth '" + info.Auth + "'" : string.Empty)} " +
                                "is not key-fetchable, so the embedded catalog is used by design (not a fallback).";
            }
            // A missing or empty curated entry clears the list, which turns on the manual model
            // box.
            var catalog = ModelCatalog.GetProvider(CurationId(info));
            if (catalog is { Models: { Count: > 0 } })
                ApplyRefreshedProvider(info.Id, catalog);
            else
                SetAvailableModels(Array.Empty<OpenClawModelEntry>());
        }
        finally
        {
            // Marked in finally so the manual box can appear even if the lookup throws.
            _fetchAttempted = true;
            OnPropertyChanged(nameof(ShowManualModelEntry));
        }
    }

    private void ApplyRefreshedProvider(string uiProvider, KnownProviderEntry refreshed)
    {
        // Captured before the rebuild so the previous pick can be kept when the new list still
        // contains it.
        var previous = SelectedModelEntry;
        var rebuilt = BuildEntriesForProvider(refreshed, uiProvider);
        // An empty list leaves the index at -1 so no selection is restored.
        var index = rebuilt.Count > 0
            ? Math.Max(ResolveSelectionIndex(rebuilt, uiProvider, refreshed, previous), 0)
            : -1;

        // Clear the combo's selection and announce that first, then replace the items, and
        // only then restore it. A collection change alone neither resets the selection (no
        // notification from the combo) nor survives a same-value SelectedIndex write - both
        // silently strand a new, unverified selection with the old Apply availability.
        SelectedModelIndex = -1;
        AvailableModels = rebuilt;
        if (index >= 0)
            SelectedModelIndex = index;
    }

    /// <summary>
    /// Entries carry uiProvider as their Provider, and display names append the provider's display
    /// name, e.g. "Model A (Acme)".
    /// </summary>
    private IReadOnlyList<OpenClawModelEntry> BuildEntriesForProvider(KnownProviderEntry refreshed, string uiProvider) =>
        refreshed.Models.Select(m => new OpenClawModelEntry
        {
            // Hermes needs the provider-native id verbatim; the UI provider prefix form is OpenClaw's.
            Id = IsHermes ? m.ProviderModelId : m.Id,
            Provider = uiProvider,
            DisplayName = m.DisplayName + " (" + refreshed.DisplayName + ")"
        }).ToList();

    private static int ResolveSelectionIndex(IReadOnlyList<OpenClawModelEntry> models, string uiProvider,
        KnownProviderEntry refreshed, OpenClawModelEntry? previous)
    {
        // Order of preference: the previous entry by id and provider, then the provider's
        // DefaultModel matched either bare or as "provider/id", then the first entry of
        // uiProvider, and finally index 0.
        if (previous != null)
        {
            var same = IndexWhere(m => string.Equals(m.Id, previous.Id, StringComparison.OrdinalIgnoreCase)
                && string.Equals(m.Provider, previous.Provider, StringComparison.OrdinalIgnoreCase));
            if (same >= 0)
                return same;
        }
        var preferred = IndexWhere(m => string.Equals(m.Provider, uiProvider, StringComparison.OrdinalIgnoreCase)
            && (string.Equals(m.Id, refreshed.DefaultModel, StringComparison.OrdinalIgnoreCase)
                || string.Equals(refreshed.Provider + "/" + m.Id, refreshed.DefaultModel, StringComparison.OrdinalIgnoreCase)));
        if (preferred >= 0)
            return preferred;
        var anyInProvider = IndexWhere(m => string.Equals(m.Provider, uiProvider, StringComparison.OrdinalIgnoreCase));
        return anyInProvider >= 0 ? anyInProvider : 0;

        // Linear scan returning the first matching index, or -1 when nothing matches.
        int IndexWhere(Func<OpenClawModelEntry, bool> predicate)
        {
            for (var i = 0; i < models.Count; i++)
                if (predicate(models[i]))
                    return i;
            return -1;
        }
    }
}
