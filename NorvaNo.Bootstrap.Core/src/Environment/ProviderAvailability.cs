namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>Whether a provider is usable right now.</summary>
public enum ProviderAvailability
{
    Connected,
    NotConnected,
    Unknown,
}
