namespace NorvaNo.GatewayServer.Configuration;

/// <summary>One hardening rule's override: relaxed or not, when and by whom.</summary>
public sealed record HardeningOverride
{
    public bool Relaxed { get; init; }
    public DateTimeOffset At { get; init; }
    public string By { get; init; } = string.Empty;
}
