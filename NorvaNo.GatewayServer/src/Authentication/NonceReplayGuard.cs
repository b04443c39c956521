using System.Collections.Concurrent;

namespace NorvaNo.GatewayServer.Authentication;

/// <summary>
/// Tracks server-issued RPC auth nonces to reject replay attacks, with automatic
/// TTL-based eviction. Each nonce is stored with its issuance timestamp and entries
/// older than the nonce lifetime are periodically pruned.
/// </summary>
public sealed class NonceReplayGuard : IDisposable
{
    private readonly ConcurrentDictionary<string, DateTimeOffset> _nonces = new();
    private readonly Timer _evictionTimer;
    private readonly TimeSpan _nonceLifetime;
    private readonly int _maxCapacity;
    private bool _disposed;

    /// <summary>
    /// Initializes a new <see cref="NonceReplayGuard"/> with the specified nonce lifetime
    /// and maximum capacity. Expired nonces are evicted every 30 seconds.
    /// </summary>
    /// <param name="nonceLifetime">How long a nonce remains valid after issuance. Defaults to 6 minutes.</param>
    /// <param name="maxCapacity">Maximum number of active nonces before new issuance is rejected. Defaults to 100,000.</param>
    public NonceReplayGuard(TimeSpan? nonceLifetime = null, int maxCapacity = 100_000)
    {
        // With the 6-minute default and the 30-second timer, an entry can stay up to about 6.5
        // minutes before removal.
        _nonceLifetime = nonceLifetime ?? TimeSpan.FromMinutes(6);
        _maxCapacity = maxCapacity;
        _evictionTimer = new Timer(Evict, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// Attempts to consume a server-issued nonce, returning <c>true</c> if the nonce
    /// was not previously consumed. Returns <c>false</c> for replayed nonces.
    /// </summary>
    public bool TryConsume(string nonce)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(nonce);

        var now = DateTimeOffset.UtcNow;

        // The check and the add are not atomic; when two callers race on the same nonce, TryAdd
        // lets only one of them get true.
        if (_nonces.ContainsKey(nonce))
        {
            return false; // already consumed — replay
        }

        // At capacity, expired entries are pruned inline first, so a full table of stale nonces
        // does not block fresh ones.
        if (_nonces.Count >= _maxCapacity)
        {
            // Emergency eviction before rejecting — clear expired nonces immediately.
            EvictExpired(now);
            if (_nonces.Count >= _maxCapacity)
            {
                // Still full after pruning: the nonce is refused without being recorded, so the
                // same value can succeed on a later call once space frees.
                return false;
            }
        }

        return _nonces.TryAdd(nonce, now);
    }

    /// <summary>Returns the current number of tracked nonces (for testing/diagnostics).</summary>
    public int Count => _nonces.Count;

    private void Evict(object? state)
    {
        // A timer callback already queued can run after Dispose; this check stops it from working
        // on the cleared table.
        if (_disposed)
        {
            return;
        }

        EvictExpired(DateTimeOffset.UtcNow);
    }

    private void EvictExpired(DateTimeOffset now)
    {
        var cutoff = now - _nonceLifetime;

        // Removing entries while enumerating a ConcurrentDictionary is allowed; the enumeration
        // may or may not see concurrent changes.
        foreach (var kvp in _nonces)
        {
            if (kvp.Value < cutoff)
            {
                _nonces.TryRemove(kvp.Key, out _);
            }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _evictionTimer.Dispose();
        _nonces.Clear();
    }
}
