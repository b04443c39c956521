using Microsoft.Extensions.Options;

namespace NorvaNo.GatewayServer.Configuration;

/// <summary>
/// An IOptionsMonitor over one shared instance: readers see the stores' in-place changes at once.
/// </summary>
public sealed class StaticOptionsMonitor<T>(T value) : IOptionsMonitor<T>
{
    public T CurrentValue => value;

    public T Get(string? name) => value;

    public IDisposable? OnChange(Action<T, string?> listener) => null;
}
