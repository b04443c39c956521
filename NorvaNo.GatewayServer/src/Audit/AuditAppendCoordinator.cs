using NorvaNo.GatewayServer.Persistence;

namespace NorvaNo.GatewayServer.Audit;

/// <summary>
/// Serializes audit appends: each stage reads the chain head, stages its event and is saved before
/// the next one starts, so no two events take the same sequence number or PrevHash.
/// </summary>
public sealed class AuditAppendCoordinator
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>The coordinator all sinks of this process share.</summary>
    public static AuditAppendCoordinator ProcessWide { get; } = new();

    public async Task<T> ExecuteAsync<T>(GatewayDbContext db, Func<CancellationToken, Task<T>> stage, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var result = await stage(cancellationToken).ConfigureAwait(false);
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }
}
