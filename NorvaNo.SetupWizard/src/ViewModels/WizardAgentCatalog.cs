/*
 * Catalog of the agents the wizard offers, with helpers that turn agent ids into readable names.
 */
using System.Collections.Generic;
using System.Linq;

namespace NorvaNo.SetupWizard.ViewModels;

public sealed record AgentChoice(string Id, string DisplayName, string Description = "");

public static class WizardAgentCatalog
{
    public static IReadOnlyList<AgentChoice> AvailableAgents { get; } =
    [
        new("openclaw", "OpenClaw", "Open-source AI agent that runs on your machine; broad tool support."),
        new("hermes", "Hermes", "Lightweight agent by Nous Research; no extra dependencies to install.")
    ];

    /// <summary>
    /// Matches ids case-insensitively and returns the id itself when none matches, so "HERMES"
    /// gives "Hermes" and "foo" stays "foo".
    /// </summary>
    public static string DisplayNameFor(string id)
        => AvailableAgents.FirstOrDefault(agent =>
            string.Equals(agent.Id, id, System.StringComparison.OrdinalIgnoreCase))?.DisplayName ?? id;

    public static string JoinDisplayNames(IEnumerable<string> agentIds)
    {
        var names = agentIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(DisplayNameFor)
            .ToList();

        // Blank ids are dropped before counting. For example, one id gives "OpenClaw", two give
        // "OpenClaw and Hermes", and foo, openclaw, hermes give "foo, OpenClaw, and Hermes"; no
        // ids give an empty string.
        return names.Count switch
        {
            0 => string.Empty,
            1 => names[0],
            2 => names[0] + " and " + names[1],
            _ => string.Join(", ", names.Take(names.Count - 1)) + ", and " + names[^1]
        };
    }
}
