namespace NorvaNo.Core;

using NorvaNo.Bootstrap.Core.Agents;

/// <summary>
/// Routes lifecycle operations (configure/repair/restart/validate/start/open-ui/open-logs/model-ops)
/// to the IAgentHostOps implementation matching the target agent. Hermes → HermesHostOps; anything
/// else (absent/empty/unknown) → OpenClawHostOps. Without an explicit target, routing uses the
/// persisted active-agent selector.
/// </summary>
public sealed class AgentHostOpRouter
{
    private readonly IAgentHostOps _openClaw;
    private readonly IAgentHostOps _hermes;
    /// <summary>
    /// Invoked on every routing call rather than cached, so a changed active-agent selection takes
    /// effect on the next operation.
    /// </summary>
    private readonly Func<string> _resolveActiveAgent;

    public AgentHostOpRouter(string dataDir)
        : this(new OpenClawHostOps(dataDir), new HermesHostOps(dataDir), () => ActiveAgentStore.Read(dataDir))
    {
    }

    /// <summary>
    /// All three dependencies are required; a null one fails at construction instead of on the
    /// first routed call.
    /// </summary>
    internal AgentHostOpRouter(IAgentHostOps openClaw, IAgentHostOps hermes, Func<string> resolveActiveAgent)
    {
        _openClaw = openClaw ?? throw new ArgumentNullException(nameof(openClaw));
        _hermes = hermes ?? throw new ArgumentNullException(nameof(hermes));
        _resolveActiveAgent = resolveActiveAgent ?? throw new ArgumentNullException(nameof(resolveActiveAgent));
    }

    /// <summary>The normalized active agent id.</summary>
    public string ActiveAgent => ActiveAgentStore.Normalize(this._resolveActiveAgent());

    /// <summary>Resolves the target agent for a lifecycle op: an explicit non-empty
    /// <paramref name="targetAgent"/> wins (normalized), else the normalized active agent.</summary>
    public string ResolveTargetAgent(string? targetAgent)
        => !string.IsNullOrWhiteSpace(targetAgent) ? ActiveAgentStore.Normalize(targetAgent) : this.ActiveAgent;

    /// <summary>Selects the Hermes backend only when the target (or, if absent, the active agent) is
    /// Hermes; otherwise OpenClaw.</summary>
    private IAgentHostOps OpsFor(string? targetAgent)
        => ActiveAgentStore.IsHermes(string.IsNullOrWhiteSpace(targetAgent) ? this._resolveActiveAgent() : targetAgent)
            ? this._hermes
            : this._openClaw;

    /// <summary>
    /// When targetAgent is null or whitespace, the persisted active agent decides the backend; a
    /// supplied value is matched as Hermes or falls to OpenClaw.
    /// </summary>
    public Task<HostOpResult> ConfigureAsync(string? targetAgent = null, CancellationToken ct = default)
        => this.OpsFor(targetAgent).ConfigureAsync(ct);

    public Task<HostOpResult> RepairAsync(string? targetAgent = null, CancellationToken ct = default)
        => this.OpsFor(targetAgent).RepairAsync(ct);

    public Task<HostOpResult> RestartAsync(string? targetAgent = null, CancellationToken ct = default)
        => this.OpsFor(targetAgent).RestartAsync(ct);

    public Task<HostOpResult> StartAsync(string? targetAgent = null, CancellationToken ct = default)
        => this.OpsFor(targetAgent).StartAsync(ct);

    /// <summary>
    /// Synchronous like OpenLogs; routing is the same as the async operations.
    /// </summary>
    public HostOpResult OpenUi(string? targetAgent = null) => this.OpsFor(targetAgent).OpenUi();

    public HostOpResult OpenLogs(string? targetAgent = null) => this.OpsFor(targetAgent).OpenLogs();

    public Task<HostConfigValidation> ValidateAsync(string? targetAgent = null, CancellationToken ct = default)
        => this.OpsFor(targetAgent).ValidateAsync(ct);

    public HostModelStatus GetModelStatus(string? targetAgent = null) => this.OpsFor(targetAgent).GetModelStatus();

    /// <summary>
    /// Provider, model id and key are forwarded unchanged; only the target agent picks which
    /// backend receives them.
    /// </summary>
    public Task<HostModelConfigResult> ConfigureModelAsync(string provider, string modelId, string apiKey,
        string? targetAgent = null, CancellationToken ct = default)
        => this.OpsFor(targetAgent).ConfigureModelAsync(provider, modelId, apiKey, ct);

    /// <summary>
    /// The provider list comes from the routed backend, so Hermes and OpenClaw may each return a
    /// different set.
    /// </summary>
    public Task<IReadOnlyList<HostKnownProvider>> GetKnownProvidersAsync(string? targetAgent = null,
        CancellationToken ct = default)
        => this.OpsFor(targetAgent).GetKnownProvidersAsync(ct);
}
