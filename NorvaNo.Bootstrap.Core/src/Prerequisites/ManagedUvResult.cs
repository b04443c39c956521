namespace NorvaNo.Bootstrap.Core.Prerequisites;

/// <summary>Outcome of preparing the uv tool the Hermes installer uses.</summary>
public sealed record ManagedUvResult(bool Succeeded, string? Error = null);
