namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Result of checking whether OpenClaw has models fully configured
/// (a default model and no provider missing an API key).
/// </summary>
public sealed record OpenClawModelStatusResult
{
	/// <summary>The default model ID, or null if not set.</summary>
	public string? DefaultModel { get; init; }

	/// <summary>Providers that have models but no API key configured.</summary>
	public IReadOnlyList<string> MissingProviders { get; init; } = [];

	/// <summary>True when a default model is set and no provider is missing an API key.</summary>
	public bool IsFullyConfigured =>
		!string.IsNullOrWhiteSpace(DefaultModel) && MissingProviders.Count == 0;
}
