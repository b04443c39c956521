namespace NorvaNo.Bootstrap.Core.Prerequisites;

/// <summary>Outcome of <see cref="ManagedNodeProvisioner.EnsureAsync"/>.</summary>
public sealed record ManagedNodeResult(bool Succeeded, string? Error = null, string? BinDir = null);
