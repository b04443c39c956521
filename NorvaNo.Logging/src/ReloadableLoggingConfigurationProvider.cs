using Microsoft.Extensions.Configuration;

namespace NorvaNo.Logging;

/// <summary>
/// A configuration provider whose data can be replaced at runtime, raising a reload each time.
/// </summary>
internal sealed class ReloadableLoggingConfigurationProvider : ConfigurationProvider, IConfigurationSource
{
    /// <summary>
    /// The provider is its own source, so Replace acts on the instance the configuration actually
    /// holds.
    /// </summary>
    public IConfigurationProvider Build(IConfigurationBuilder builder) => this;

    public void Replace(IDictionary<string, string?> data)
    {
        // Copied with case-insensitive keys, and the caller's dictionary is not kept.
        Data = new Dictionary<string, string?>(data, StringComparer.OrdinalIgnoreCase);
        OnReload();
    }
}
