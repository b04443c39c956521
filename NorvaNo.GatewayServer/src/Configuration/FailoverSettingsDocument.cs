namespace NorvaNo.GatewayServer.Configuration;

/// <summary>The failover tuning settings: on/off, profile, kill switch and the operator's overrides.</summary>
public sealed record FailoverSettingsDocument
{
    public bool EnableFailoverTuning { get; init; }
    public FailoverProfile Profile { get; init; } = FailoverProfile.Medium;
    public bool KillSwitchEngaged { get; init; }
    public long? SkipTtlMsOverride { get; init; }
    public long? SdkRetryMaxWaitSecondsOverride { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
}
