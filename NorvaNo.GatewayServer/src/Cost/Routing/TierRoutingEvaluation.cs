namespace NorvaNo.GatewayServer.Cost.Routing;

/// <summary>The outcome of one tier-routing evaluation: what the router warns about.</summary>
public sealed record TierRoutingEvaluation(IReadOnlyList<string> Warnings);
