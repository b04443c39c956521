using NorvaNo.GatewayServer.Configuration;

namespace NorvaNo.GatewayServer.Cost;

/// <summary>
/// Which coding agents the gateway's cost reporting covers: OpenClaw always,
/// Hermes when it is installed or active.
/// </summary>
public static class CostAgentCoverage
{
    public const string HermesAgentId = "hermes";

    /// <summary>True when the install includes the Hermes adapter.</summary>
    public static bool HermesInstalled(GatewayOptions options) =>
        options.InstalledAgents.Any(a => string.Equals(a, HermesAgentId, StringComparison.OrdinalIgnoreCase))
        || string.Equals(options.ActiveAgent, HermesAgentId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The agents cost is attributed to. Without Hermes coverage only
    /// OpenClaw is named.
    /// </summary>
    public static string Describe(bool hermesCovered) =>
        hermesCovered ? "openclaw+hermes" : "openclaw";
}
