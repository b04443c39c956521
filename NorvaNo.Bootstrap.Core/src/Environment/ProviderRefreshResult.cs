namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Result of a provider model list refresh.
/// </summary>
/// <param name="Provider">The target provider entry.</param>
/// <param name="FromLive">True if models were fetched from live API; false if from fallback.</param>
public sealed record ProviderRefreshResult(KnownProviderEntry Provider, bool FromLive);
