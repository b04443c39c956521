using NorvaNo.Bootstrap.Core;
using NorvaNo.Bootstrap.Core.Policy;
using NorvaNo.GatewayServer.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace NorvaNo.GatewayServer.Chat;

/// <summary>
/// Hermes landing for the tools surface. Projects Hermes's native
/// toolset catalogue (<c>GET /api/toolsets</c>) and native skill index
/// (<c>GET /api/skills</c>), annotates each toolset with its NorvaNo
/// policy status derived from <see cref="HermesReservedToolsets.DisabledToolsets"/>,
/// and returns the tools wire shape.
/// <para>
/// Unlike OpenClaw's hybrid surface, Hermes-native per-tool metadata is
/// NorvaNo-synthesised — Hermes exposes no per-tool enum through its
/// API; the model-visible OpenAI "tools" wire minus the
/// reserved sets reuses the same vocabulary as the /context
/// panel.
/// </para>
/// </summary>
public sealed class HermesToolsService
{
    private readonly HermesRunsApi api;
    private readonly ILogger<HermesToolsService> logger;

    public HermesToolsService(HermesRunsApi api, ILogger<HermesToolsService> logger)
    {
        this.api = api;
        this.logger = logger;
    }

    /// <summary>
    /// Fails as a whole only when the toolset fetch fails; a failed or empty skills fetch just
    /// omits the "skills" group.
    /// </summary>
    public async Task<SessionToolsResult> GetSessionToolsAsync(CancellationToken ct)
    {
        var toolsetsResult = await api.GetToolsetsAsync(ct).ConfigureAwait(false);
        if (!toolsetsResult.Success)
        {
            var err = toolsetsResult.Error!;
            logger.LogDebug("Hermes toolsets fetch failed: {Kind} {Message}", err.Kind, err.Message);
            return new SessionToolsResult(
                Available: false,
                Error: err.Kind == HermesApiFailureKind.Unreachable
                    ? "Hermes is not reachable."
                    : err.Message,
                RuntimeLabel: "hermes",
                ExecutionContext: null,
                Notices: Array.Empty<SessionToolsNotice>(),
                Groups: Array.Empty<SessionToolsGroup>());
        }

        // Ordinal comparison, so a toolset name matches a reserved name only on exact case.
        var reserved = new HashSet<string>(HermesReservedToolsets.DisabledToolsets, StringComparer.Ordinal);

        var groups = new List<SessionToolsGroup>();
        var sawHermesDisabled = false;

        // Every toolset is kept, enabled or not, so the group order follows the order the API
        // returned.
        foreach (var ts in toolsetsResult.Value!)
        {
            var isPolicyReserved = reserved.Contains(ts.Name);
            // Hermes already removed the toolset (enabled=false); the group
            // still projects with a per-toolset status + a platform notice
            // rather than being dropped.
            var status = ts.Enabled ? "available" : "removed_by_policy";
            // A disabled toolset that NorvaNo does not reserve was turned off by Hermes itself;
            // that alone triggers the platform notice below.
            if (!ts.Enabled && !isPolicyReserved)
            {
                sawHermesDisabled = true;
            }
            // Every tool takes its toolset's status, since Hermes gives no per-tool metadata;
            // labels and descriptions stay null.
            var tools = ts.Tools.Select(
                toolId => new SessionToolsGroupTool(
                    Id: toolId,
                    Label: null,
                    Description: null,
                    Source: "core",
                    RiskLevel: null,
                    DefaultProfiles: null,
                    AllowedChannelPolicies: null,
                    Categories: null,
                    Status: status)).ToList();

            groups.Add(new SessionToolsGroup(
                Id: ts.Name,
                Label: ts.Label ?? ts.Name,
                Source: "core",
                Tools: tools));
        }

        var skills = await api.GetSkillsAsync(ct).ConfigureAwait(false);
        // Value is only dereferenced after Success is checked; an empty skill list adds no group
        // rather than an empty one.
        if (skills.Success && skills.Value!.Count > 0)
        {
            groups.Add(new SessionToolsGroup(
                Id: "skills",
                Label: "Skills",
                Source: "core",
                Tools: skills.Value!.Select(
                    skill => new SessionToolsGroupTool(
                        Id: skill.Name,
                        Label: skill.Name,
                        Description: skill.Description,
                        Source: "core",
                        RiskLevel: null,
                        DefaultProfiles: null,
                        AllowedChannelPolicies: null,
                        Categories: string.IsNullOrWhiteSpace(skill.Category)
                            ? null
                            : new[] { skill.Category! },
                        Status: "available")).ToList()));
        }

        // These two notices are always sent on success, whatever the toolset list holds.
        var notices = new List<SessionToolsNotice>
        {
            new("hermes-lockdown", "info",
                "File, web, browser, cron, and computer-use toolsets are removed by NorvaNo policy; "
                + "Hermes reaches file/web capability only through the gated NorvaNo bridge."),
            new("hermes-write-guardrails", "info",
                "Skill and memory writes require Hermes-side approval (write_approval guardrails)."),
        };
        if (sawHermesDisabled)
        {
            notices.Add(new SessionToolsNotice(
                "hermes-platform-disabled",
                "info",
                "Some toolsets are disabled by Hermes's own configuration for the API-server platform (not by NorvaNo policy)."));
        }

        return new SessionToolsResult(
            Available: true,
            Error: null,
            RuntimeLabel: "hermes",
            ExecutionContext: null,
            Notices: notices,
            Groups: groups);
    }
}
