namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// A model available from OpenClaw's allowlist.
/// </summary>
public sealed record OpenClawModelEntry
{
	/// <summary>Model identifier, e.g. "claude-opus-4-6" or "gpt-5.2".</summary>
	public required string Id { get; init; }

	/// <summary>Provider name, e.g. "anthropic" or "openai-codex".</summary>
	public required string Provider { get; init; }

	/// <summary>Display name, e.g. "Claude Opus 4.6".</summary>
	public required string DisplayName { get; init; }
}

/// <summary>
/// A hermes-agent model from its curated model picker catalog.
/// </summary>
public sealed record KnownModelEntry
{
	/// <summary>Model ID in hermes config format, e.g. "claude-opus-4-6".</summary>
	public required string Id { get; init; }

	/// <summary>Provider-native model ID, e.g. "anthropic/claude-opus-4-6" for OpenRouter.</summary>
	public required string ProviderModelId { get; init; }

	/// <summary>Display name, e.g. "Claude Opus 4.6".</summary>
	public required string DisplayName { get; init; }
}

/// <summary>
/// Per-million-token pricing for a model. USD. Optional.
///
/// Numeric fields only — the agent multiplies tokens by these rates to
/// compute cost, and a string type here would silently admit AI-reformatted
/// values like "$3" or "3.00 USD" that no consumer can parse.
/// </summary>
public sealed record ModelPricing
{
	/// <summary>USD per million input tokens. Required.</summary>
	public required decimal InputPerMTok { get; init; }

	/// <summary>USD per million output tokens. Required.</summary>
	public required decimal OutputPerMTok { get; init; }

	/// <summary>USD per million cache-read input tokens. Optional.</summary>
	public decimal? CacheReadPerMTok { get; init; }

	/// <summary>USD per million cache-write input tokens. Optional.</summary>
	public decimal? CacheWritePerMTok { get; init; }

	/// <summary>Currency. Always "USD" today; reserved for future expansion.</summary>
	public string Currency { get; init; } = "USD";

	/// <summary>
	/// ISO YYYY-MM-DD date when these rates were captured. Cost computation
	/// is deterministic on (id, input tokens, output tokens, cache-read tokens,
	/// cache-write tokens, as_of) — a session is reproducible today, next year,
	/// and against any agent version.
	/// </summary>
	public string? AsOf { get; init; }

	/// <summary>No rates known for the model: zero in every field, no capture date.</summary>
	public static ModelPricing Unknown { get; } = new() { InputPerMTok = 0m, OutputPerMTok = 0m };
}

/// <summary>
/// A known cloud LLM provider that hermes-agent supports, with its curated
/// model catalog (the same data powering `hermes model` selection).
/// </summary>
public sealed record KnownProviderEntry
{
	/// <summary>Provider ID, e.g. "anthropic", "openrouter", "google".</summary>
	public required string Provider { get; init; }

	/// <summary>Display name, e.g. "Anthropic", "OpenRouter", "Google AI Studio".</summary>
	public required string DisplayName { get; init; }

	/// <summary>Suggested default model for this provider.</summary>
	public required string DefaultModel { get; init; }

	/// <summary>API base URL, or null if hermes resolves it.</summary>
	public string? BaseUrl { get; init; }

	/// <summary>API compatibility mode, or null for default behavior.</summary>
	public string? Api { get; init; }

	/// <summary>Curated model catalog from hermes-agent.</summary>
	public required IReadOnlyList<KnownModelEntry> Models { get; init; }

	/// <summary>URL the user can visit to create an API key, or null for OAuth-based providers.</summary>
	public string? ApiKeyUrl { get; init; }

	/// <summary>Step-by-step guide for obtaining and activating an API key (markdown). Null if no guide available.</summary>
	public string? ApiKeyGuide { get; init; }
}
