namespace NorvaNo.Bootstrap.Core.Integrations;

/// <summary>
/// How a manifest says its upstream is checked after install (no manifest or caller uses one yet).
/// </summary>
public sealed record ManifestHealthCheck;
