using System.Collections.ObjectModel;

namespace NorvaNo.GatewayServer.Cost;

/// <summary>A read-only array handed out by the cost queries.</summary>
public sealed class WrappedArray<T> : ReadOnlyCollection<T>
{
    public WrappedArray(T[] array)
        : base(array)
    {
    }
}
