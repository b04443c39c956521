/*
 * Serves two admin-only read endpoints for the home page. The first lists the current workspace
 * roots, egress hosts, exec grants and relaxed hardening rules for each installed agent, each
 * sorted newest first. The second reads the live agent configs and counts integration tool modes,
 * then hands everything to HomeCoverageComposer for a coverage summary. Each request reads fresh
 * from the injected stores and the configured installed-agent list. A config that fails to read is
 * logged and passed on as null rather than failing the request.
 */
using NorvaNo.GatewayServer.Configuration;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.IO;
using System.Text.Json.Nodes;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Bootstrap.Core.Integrations;
using NorvaNo.Bootstrap.Core.Policy;
using YamlDotNet.RepresentationModel;

namespace NorvaNo.GatewayServer.Home;

/// <summary>
/// API-поверхность для главной страницы (`/home`).
/// Читает текущие записи whitelist-ов (рабочие корни, эгресс-домены,
/// exec-гранты, ослабленные правила hardening'а) и возвращает агрегированный
/// ответ для секции «Что сейчас разрешено» (`GET /api/home/exposure`),
/// а также сводку покрытия защит (`GET /api/home/coverage`).
/// </summary>
[ApiController]
[Route("api/home")]
[Authorize(Policy = "AdminOrLocalSession")]
public sealed class HomeController : ControllerBase
{
    /// <summary>
    /// InstalledAgents is read through Value on every call, so both endpoints see the same agent
    /// list.
    /// </summary>
    private readonly IOptions<GatewayOptions> _options;
    private readonly NetworkPolicyStore _networkPolicyStore;
    private readonly WorkspaceStore _workspaceStore;
    private readonly ExecGrantStore _execGrantStore;
    private readonly SecurityPostureStore _securityPostureStore;
    private readonly ILogger<HomeController> _logger;

    public HomeController(
        IOptions<GatewayOptions> options,
        NetworkPolicyStore networkPolicyStore,
        WorkspaceStore workspaceStore,
        ExecGrantStore execGrantStore,
        SecurityPostureStore securityPostureStore,
        ILogger<HomeController> logger)
    {
        _options = options;
        _networkPolicyStore = networkPolicyStore;
        _workspaceStore = workspaceStore;
        _execGrantStore = execGrantStore;
        _securityPostureStore = securityPostureStore;
        _logger = logger;
    }

    /// <summary>
    /// Агрегированный снимок «что сейчас наружу»: рабочие корни,
    /// эгресс-домены, exec-гранты и ослабленные правила hardening'а.
    /// Каждый список отсортирован от новых записей к старым.
    /// </summary>
    [HttpGet("exposure")]
    public IActionResult GetExposure()
    {
        // Count comes from the unsorted list, but it matches Entries because the projection below
        // never filters anything out.
        IReadOnlyList<WorkspaceRootEntry> roots = _workspaceStore.Read().Roots;
        HomeExposureWorkspaces workspaces = new(
            Count: roots.Count,
            Entries: roots
                .OrderByDescending(r => r.AddedAt)
                .Select(r => new HomeExposureWorkspaceEntry(
                    Path: r.Path,
                    Label: r.Label,
                    AddedAt: r.AddedAt,
                    WriteTrusted: r.WriteTrusted,
                    Source: r.Source))
                .ToList());

        IReadOnlyList<AllowedHostEntry> hosts = _networkPolicyStore.Read().AllowedHosts;
        HomeExposureDomains domains = new(
            Count: hosts.Count,
            Entries: hosts
                .OrderByDescending(h => h.AddedAt)
                .Select(h => new HomeExposureDomainEntry(
                    Host: h.Host,
                    AddedAt: h.AddedAt,
                    Source: h.Source))
                .ToList());

        // Grants are ordered by CreatedAt rather than AddedAt, and Tier is sent as its enum name
        // string.
        IReadOnlyList<ExecGrantEntry> grants = _execGrantStore.Read().Grants;
        HomeExposureExecGrants execGrants = new(
            Count: grants.Count,
            Entries: grants
                .OrderByDescending(g => g.CreatedAt)
                .Select(g => new HomeExposureExecGrantEntry(
                    Tier: g.Tier.ToString(),
                    ProgramPath: g.ProgramPath,
                    ArgvPreview: g.ArgvPreview,
                    CreatedAt: g.CreatedAt,
                    OriginTriggerSource: g.OriginTriggerSource))
                .ToList());

        return Ok(new HomeExposureResponse(
            Workspaces: workspaces,
            Domains: domains,
            ExecGrants: execGrants,
            Hardening: BuildHardeningExposure()));
    }

    /// <summary>
    /// Ослабленные правила hardening'а по всем установленным агентам:
    /// что именно отключено у пользователя и когда.
    /// Агентов без набора правил hardening'а пропускает.
    /// </summary>
    private HomeExposureHardening BuildHardeningExposure()
    {
        // A null override map is treated as having no relaxed rules. Entries whose Relaxed flag is
        // false are dropped once here, and the remaining set is shared by every agent in the loop.
        IReadOnlyDictionary<string, HardeningOverride>? overrides = _securityPostureStore.Read().HardeningOverrides;
        List<KeyValuePair<string, HardeningOverride>> relaxed = overrides is null
            ? new()
            : overrides.Where(kv => kv.Value.Relaxed).ToList();

        List<HomeExposureHardeningAgent> agents = new();
        // Agent names are matched against "openclaw" and "hermes" without regard to case. Any
        // other name leaves both locals null and is skipped below, so it gets no entry at all
        // rather than an empty one.
        foreach (string agentRaw in _options.Value.InstalledAgents)
        {
            IReadOnlySet<string>? relaxableIds = null;
            Func<string, string?>? titleOf = null;
            if (string.Equals(agentRaw, "openclaw", StringComparison.OrdinalIgnoreCase))
            {
                relaxableIds = OpenClawHardeningRules.RelaxableIds;
                titleOf = id => OpenClawHardeningRules.ById(id)?.Title;
            }
            else if (string.Equals(agentRaw, "hermes", StringComparison.OrdinalIgnoreCase))
            {
                relaxableIds = HermesHardeningRules.RelaxableIds;
                titleOf = id => HermesHardeningRules.ById(id)?.Title;
            }

            if (relaxableIds is null || titleOf is null)
            {
                continue;
            }

            // An override id is attributed to this agent only if it is in the agent's own
            // RelaxableIds, so an id found in both rule sets appears under both agents. If the
            // rule lookup returns no title, the raw id is used instead; for example, an unknown id
            // "x" is shown with Title "x".
            var own = relaxed
                .Where(kv => relaxableIds.Contains(kv.Key))
                .OrderByDescending(kv => kv.Value.At)
                .Select(kv => new HomeExposureRelaxedRule(
                    Id: kv.Key,
                    Title: titleOf(kv.Key) ?? kv.Key,
                    RelaxedAt: kv.Value.At,
                    RelaxedBy: kv.Value.By))
                .ToList();

            // The name is lowercased, so "OpenClaw" in options is reported as "openclaw". Two
            // spellings of the same agent in the list would produce two entries.
            agents.Add(new HomeExposureHardeningAgent(
                Agent: agentRaw.ToLowerInvariant(),
                RelaxedCount: own.Count,
                RelaxedRules: own));
        }

        return new HomeExposureHardening(agents);
    }

    /// <summary>
    /// Покрытие защит: есть ли у каждого установленного
    /// агента его нормальная защита и насколько она ослаблена. Живые
    /// debt-сигналы — опасные настройки конфигов, активные exec-гранты,
    /// открытые инструменты интеграций и инструменты под подтверждением.
    /// </summary>
    [HttpGet("coverage")]
    public IActionResult GetCoverage()
    {
        IReadOnlyList<string> installedAgents = _options.Value.InstalledAgents;
        // These stay null when the agent is not installed, and also when reading fails.
        JsonObject? openClawConfig = null;
        YamlMappingNode? hermesRoot = null;
        if (installedAgents.Any(a => string.Equals(a, "openclaw", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                // Only the out value is used here; it carries whatever config was read straight
                // into the composer input.
                OpenClawConfigManager.TryReadLiveConfig(out openClawConfig);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Coverage: failed to read live openclaw.json; reporting unknown.");
                openClawConfig = null;
            }
        }

        if (installedAgents.Any(a => string.Equals(a, "hermes", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                var hermesConfig = HermesConfigManager.Read();
                // Blank or whitespace-only text is never parsed and yields null.
                hermesRoot = string.IsNullOrWhiteSpace(hermesConfig.RawText)
                    ? null
                    : HermesHardeningRules.TryParseRoot(hermesConfig.RawText);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Coverage: failed to read live Hermes config.yaml; reporting unknown.");
                hermesRoot = null;
            }
        }

        // Integration counts and the exec grant count are computed whether or not any agent is
        // installed.
        var (dangerousCount, restrictedMcpCount) = CountIntegrationToolModes();
        int execGrantsCount = _execGrantStore.Read().Grants.Count;

        // The current UTC time is passed in explicitly rather than read inside the composer.
        var result = HomeCoverageComposer.ComposeForHome(
            new HomeCoverageComposer.Inputs(
                InstalledAgents: installedAgents,
                OpenClawConfig: openClawConfig,
                HermesRoot: hermesRoot,
                ExecGrantsCount: execGrantsCount,
                DangerousToolsCount: dangerousCount,
                RestrictedMcpInstancesCount: restrictedMcpCount),
            DateTimeOffset.UtcNow);

        return Ok(result);
    }

    /// <summary>
    /// Две сводки интеграций для coverage-деталей:
    /// <c>dangerousCount</c> — пары (интеграция, инструмент), у которых
    /// действующий режим — allow; <c>restrictedMcpCount</c> — пары, у которых
    /// действующий режим — confirm. Зарезервированные инструменты не
    /// учитываются; интеграция без policy.yaml на диске (или с нечитаемым
    /// файлом) считается deny-default.
    /// </summary>
    private (int DangerousCount, int RestrictedMcpCount) CountIntegrationToolModes()
    {
        // The reserved set is resolved once per call and passed to IsReserved for every tool.
        IReadOnlySet<string> reserved = ReservedTools.Resolve();
        int dangerousCount = 0;
        // Only tools whose effective mode is RequireApproval increment this counter, and it is
        // returned as RestrictedMcpCount. Deny and any other mode add to neither counter.
        int nonDenyCount = 0;

        foreach (var (instanceId, record) in McpUpstreams.ReadAll())
        {
            // An instance with no policy file path is skipped entirely, so its tools contribute
            // nothing, not even deny-default counts.
            if (string.IsNullOrWhiteSpace(record.PolicyFile))
            {
                continue;
            }

            IntegrationPolicy? policy = null;
            // If the file does not exist, policy stays null, and the defaults below make every
            // tool Deny unless an override says otherwise.
            if (System.IO.File.Exists(record.PolicyFile))
            {
                try
                {
                    policy = IntegrationPolicyLoader.Load(record.PolicyFile);
                }
                catch (Exception ex) when (ex is FormatException or IOException or UnauthorizedAccessException)
                {
                    // Only format, IO and access errors are caught here; any other exception
                    // propagates out of the request.
                    _logger.LogWarning(
                        ex,
                        "Coverage: failed to load policy.yaml for instance {InstanceId}; counting as deny.",
                        instanceId);
                }
            }

            // Worked example: default Deny, manifest tools [a, b], overrides {b: Allow, c:
            // RequireApproval}. Here a resolves to Deny and is not counted, b adds one to
            // dangerousCount, and c adds one to nonDenyCount.
            ToolPolicyMode instanceDefault = policy?.Default ?? ToolPolicyMode.Deny;
            IReadOnlyDictionary<string, ToolPolicyMode> overrides =
                policy?.Tools ?? new Dictionary<string, ToolPolicyMode>(StringComparer.Ordinal);

            // A null manifest contributes no known tools, so only the override keys are examined.
            IntegrationManifest? manifest = IntegrationCatalog.LoadManifest(record.IntegrationId);
            // The ordinal SortedSet merges manifest and override names, so a tool listed in both
            // is counted once.
            SortedSet<string> toolNames = new(StringComparer.Ordinal);
            foreach (string name in manifest?.KnownTools ?? Array.Empty<string>())
            {
                toolNames.Add(name);
            }

            foreach (string name in overrides.Keys)
            {
                toolNames.Add(name);
            }

            foreach (string toolName in toolNames)
            {
                if (ReservedTools.IsReserved(toolName, reserved))
                {
                    continue;
                }

                // An explicit per-tool override always takes precedence over the instance default.
                ToolPolicyMode effective = overrides.TryGetValue(toolName, out ToolPolicyMode m)
                    ? m
                    : instanceDefault;
                if (effective == ToolPolicyMode.Allow)
                {
                    dangerousCount += 1;
                }
                else if (effective == ToolPolicyMode.RequireApproval)
                {
                    nonDenyCount += 1;
                }
            }
        }

        return (dangerousCount, nonDenyCount);
    }
}
