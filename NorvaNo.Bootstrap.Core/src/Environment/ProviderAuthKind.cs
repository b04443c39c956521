namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>How a provider authenticates.</summary>
public enum ProviderAuthKind
{
    ApiKey,
    KeylessLocal,
    OAuthDelegated,
}
