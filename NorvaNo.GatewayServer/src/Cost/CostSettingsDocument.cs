namespace NorvaNo.GatewayServer.Cost;

/// <summary>The on-disk shape of <c>cost-settings.json</c>: usage collection and retention.</summary>
public sealed record CostSettingsDocument
{
    public bool CollectorEnabled { get; init; } = true;
    public bool HermesCollectorEnabled { get; init; } = true;
    public int PollingIntervalSeconds { get; init; } = 60;
    public int RetentionDays { get; init; } = 90;

    /// <summary>Agent id → the model its cost is compared against.</summary>
    public IReadOnlyDictionary<string, string> BaselineModels { get; init; } = new Dictionary<string, string>(StringComparer.Ordinal);
}
