namespace NorvaNo.GatewayServer.Cost.Routing;

/// <summary>A model OpenClaw says it can serve: "provider/id" and the bare id.</summary>
public sealed record ServeableModel(string FullId, string BareId);
