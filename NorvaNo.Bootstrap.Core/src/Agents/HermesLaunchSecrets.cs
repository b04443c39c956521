namespace NorvaNo.Bootstrap.Core.Agents;

/// <summary>
/// Hermes' two launch secrets: the API server key and the agent secret.
/// </summary>
internal readonly record struct HermesLaunchSecrets(string ApiServerKey, string AgentSecret);
