using System;
using System.Collections.Generic;
using NorvaNo.GatewayServer.Configuration;

namespace NorvaNo.GatewayServer.Cost.Failover;

/// <summary>The persisted failover settings (mirrors <see cref="FailoverSettingsDocument"/>) — served at
/// <c>GET /api/v1/admin/failover/settings</c> and echoed back from every settings mutation. Profile is the enum
/// name ("Conservative" / "Medium" / "Aggressive" / "DisableFailoverMgmt").</summary>
public sealed record FailoverSettingsDto
{
	public required bool EnableFailoverTuning { get; init; }
	public required string Profile { get; init; }
	public required bool KillSwitchEngaged { get; init; }
	public long? SkipTtlMsOverride { get; init; }
	public long? SdkRetryMaxWaitSecondsOverride { get; init; }
	public DateTimeOffset UpdatedAt { get; init; }

	/// <summary>
	/// Profile goes out as the enum's ToString() name, so renaming an enum member changes the wire
	/// value that clients read and send back in the PUT body.
	/// </summary>
	public static FailoverSettingsDto From(FailoverSettingsDocument doc)
		=> new()
		{
			EnableFailoverTuning = doc.EnableFailoverTuning,
			Profile = doc.Profile.ToString(),
			KillSwitchEngaged = doc.KillSwitchEngaged,
			SkipTtlMsOverride = doc.SkipTtlMsOverride,
			SdkRetryMaxWaitSecondsOverride = doc.SdkRetryMaxWaitSecondsOverride,
			UpdatedAt = doc.UpdatedAt,
		};
}

/// <summary>PUT body for the tuning settings. The nullable fields are optional.
/// Profile is the enum name ("Conservative", "Medium", "Aggressive", "DisableFailoverMgmt"); bool is deserialized
/// from a real JSON bool (JsonSerializerOptions.Default is strict, so the string "false" fails to deserialize).</summary>
public sealed record FailoverSettingsUpdateRequest
{
	/// <summary>
	/// Plain bools default to false when the JSON omits them, so a PUT without this field switches
	/// tuning off; clients must always send it.
	/// </summary>
	public bool EnableFailoverTuning { get; init; }
	/// <summary>
	/// Null means the field was absent; any non-null value has to match an enum member name to map
	/// back to a profile.
	/// </summary>
	public string? Profile { get; init; }
	/// <summary>
	/// Like EnableFailoverTuning, an omitted value reads as false, which would release an engaged
	/// kill switch.
	/// </summary>
	public bool KillSwitchEngaged { get; init; }
	public long? SkipTtlMsOverride { get; init; }
	public long? SdkRetryMaxWaitSecondsOverride { get; init; }
}

/// <summary>PUT body toggling the global kill switch (overrides the persisted document for the rest of the process
/// lifetime; re-fed by the settings-apply hook on the next mutation).</summary>
public sealed record FailoverKillSwitchRequest
{
	public bool Engaged { get; init; }
}

/// <summary>The executor's last-applied failover targets — served by its runtime API, relayed by the gateway.</summary>
public sealed record FailoverTargetsDto
{
	/// <summary>
	/// The dictionary instance is handed through without a copy, so the DTO exposes whatever
	/// collection the status object holds.
	/// </summary>
	public required IReadOnlyDictionary<string, long> Cooldowns { get; init; }
	public long? SkipTtlMs { get; init; }
	public long? SdkRetryMaxWaitSeconds { get; init; }

	public static FailoverTargetsDto From(FailoverTargetStatus t)
		=> new() {Cooldowns = t.Cooldowns, SkipTtlMs = t.SkipTtlMs, SdkRetryMaxWaitSeconds = t.SdkRetryMaxWaitSeconds};
}

/// <summary>An adaptive agent's last-applied failover state (the surrogate's per-agent request cooldown).</summary>
public sealed record FailoverAgentStateDto
{
	public required string AgentId { get; init; }
	public DateTimeOffset? LastChangeAt { get; init; }
	/// <summary>
	/// Values stay strings because each applied setting may carry a different unit or type; callers
	/// parse them per key.
	/// </summary>
	public required IReadOnlyDictionary<string, string> AppliedValues { get; init; }

	public static FailoverAgentStateDto From(FailoverAgentStatus s)
		=> new()
		{
			AgentId = s.AgentId,
			LastChangeAt = s.LastChangeAt,
			AppliedValues = s.AppliedValues,
		};
}

/// <summary>One recorded failover adjustment (404 retry-interval / skip-TTL step, or an adaptive agent's request-cooldown step).</summary>
public sealed record FailoverAdjustmentDto
{
	public required DateTimeOffset At { get; init; }
	public required string AgentId { get; init; }
	public required string Path { get; init; }
	/// <summary>
	/// Old and new values are null when a setting had no prior value or was cleared, so the shape
	/// stays uniform across adjustment kinds.
	/// </summary>
	public string? OldValue { get; init; }
	public string? NewValue { get; init; }
	public required string Reason { get; init; }

	public static FailoverAdjustmentDto From(FailoverAdjustment a)
		=> new()
		{
			At = a.At,
			AgentId = a.AgentId,
			Path = a.Path,
			OldValue = a.OldValue,
			NewValue = a.NewValue,
			Reason = a.Reason,
		};
}

/// <summary>One provider quota/credit warning the adaptive agent logged while rebalancing.</summary>
public sealed record ProviderQuotaWarningDto
{
	public required string Provider { get; init; }
	/// <summary>
	/// Null means the provider reported no percentage, only a message; it does not mean zero
	/// remaining.
	/// </summary>
	public double? PercentRemaining { get; init; }
	public required string Message { get; init; }

	public static ProviderQuotaWarningDto From(ProviderQuotaWarning w)
		=> new() {Provider = w.Provider, PercentRemaining = w.PercentRemaining, Message = w.Message};
}
