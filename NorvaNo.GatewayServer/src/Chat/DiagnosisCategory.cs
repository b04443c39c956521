namespace NorvaNo.GatewayServer.Chat;

/// <summary>
/// Stable diagnosis category identifying which of the known chat failure classes
/// a given failure corresponds to, independent of the exact wording of the
/// underlying message (which varies by provider). Projected onto the retained
/// <see cref="ProviderReadinessState"/> enumeration by
/// <see cref="LocalAgentService.CategoryToState"/>.
/// </summary>
public enum DiagnosisCategory
{
    /// <summary>
    /// Unknown comes first, so it is the default value of an uninitialised field.
    /// </summary>
    Unknown,
    NoModelConfigured,
    MissingApiKey,
    InvalidApiKey,
    BillingIssue,
    RateLimited,
    /// <summary>
    /// Stored or projected values depend on this order, so new members belong at the end.
    /// </summary>
    ProviderCooldown,
}
