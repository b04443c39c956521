/*
 * ComposeForHome trims and lowercases each installed agent name and skips any name other than
 * openclaw or hermes. For each known agent it counts the distinct drifted rule ids from that
 * agent's hardening verifier. It then builds three surfaces: hardening from that count, and exec
 * and integrations from store-wide counts. The exec and integrations values are identical for
 * every agent entry.
 */
using System.Text.Json.Nodes;
using NorvaNo.Bootstrap.Core.Environment;
using YamlDotNet.RepresentationModel;

namespace NorvaNo.GatewayServer.Home;

/// <summary>
/// Builds the dashboard's coverage summary: for each installed agent (openclaw, hermes), how its
/// hardening rules, exec grants and integration tools are governed. An agent whose live config
/// could not be read reports its hardening as unknown and is not enforcement-readable.
/// </summary>
public static class HomeCoverageComposer
{
    /// <summary>
    /// The three counts are global, so they apply unchanged to each agent entry.
    /// </summary>
    public sealed record Inputs(
        IReadOnlyList<string> InstalledAgents,
        JsonObject? OpenClawConfig,
        YamlMappingNode? HermesRoot,
        int ExecGrantsCount,
        int DangerousToolsCount,
        int RestrictedMcpInstancesCount);

    public static HomeCoverageResponse ComposeForHome(Inputs inputs, DateTimeOffset now)
    {
        var agents = new List<HomeCoverageAgent>();
        foreach (var raw in inputs.InstalledAgents)
        {
            // Names are not deduplicated, so two names that normalize alike produce two entries.
            var agent = raw.Trim().ToLowerInvariant();
            int? drifts;
            int ruleCount;
            string source;
            if (agent == "openclaw")
            {
                // Distinct rule ids are counted, so a rule reported several times counts once.
                // Relaxed rule ids are passed to the verifier.
                drifts = inputs.OpenClawConfig is null ? null
                    : OpenClawHardeningRules.Verify(inputs.OpenClawConfig, OpenClawHardeningRules.ReadRelaxedIds()).Select(d => d.RuleId).Distinct().Count();
                ruleCount = OpenClawHardeningRules.All.Count;
                source = "openclaw.json";
            }
            else if (agent == "hermes")
            {
                // The Hermes verifier also receives the opted-in rule ids.
                drifts = inputs.HermesRoot is null ? null
                    : HermesHardeningRules.Verify(inputs.HermesRoot, HermesHardeningRules.ReadRelaxedIds(), HermesHardeningRules.ReadOptedInIds()).Select(d => d.RuleId).Distinct().Count();
                ruleCount = HermesHardeningRules.All.Count;
                source = "config.yaml";
            }
            else
            {
                continue;
            }

            // For example, 12 rules with 3 drifted ids gives drift and "9 of 12 hardening rules
            // hold.". Exec reads approval with no grants and granted otherwise. Integrations reads
            // enforced only when no tool is allowed without approval.
            var surfaces = new List<HomeCoverageSurface>
            {
                new("hardening", "Agent hardening",
                    drifts is null ? "unknown" : drifts == 0 ? "enforced" : "drift",
                    drifts is null ? "The agent's configuration could not be read." : $"{ruleCount - drifts} of {ruleCount} hardening rules hold.",
                    source, "/admin/security"),
                new("exec", "Program execution",
                    inputs.ExecGrantsCount == 0 ? "approval" : "granted",
                    $"{inputs.ExecGrantsCount} standing exec grant(s).",
                    Configuration.ExecGrantStore.FileName, "/admin/security"),
                new("integrations", "Integration tools",
                    inputs.DangerousToolsCount == 0 ? "enforced" : "open",
                    $"{inputs.DangerousToolsCount} tool(s) allowed without approval; {inputs.RestrictedMcpInstancesCount} need approval.",
                    "mcp-upstreams", "/admin/integrations"),
            };
            // The last argument is false exactly when the drift count is unknown.
            agents.Add(new HomeCoverageAgent(agent, surfaces, drifts is not null));
        }

        return new HomeCoverageResponse(agents, now);
    }
}
