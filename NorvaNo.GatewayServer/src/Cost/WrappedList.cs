using System.Collections.ObjectModel;

namespace NorvaNo.GatewayServer.Cost;

/// <summary>A read-only list handed out by the cost queries.</summary>
public sealed class WrappedList<T> : ReadOnlyCollection<T>
{
    public WrappedList(IList<T> list)
        : base(list)
    {
    }
}
