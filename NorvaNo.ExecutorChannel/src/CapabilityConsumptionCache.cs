/*
 * Records each one-shot capability ID with its expiry so that a second presentation before that
 * expiry is refused. TryConsume checks the ID length and lifetime without locking, then, under one
 * lock on _gate, rejects a live duplicate, drops a stale entry, sweeps expired entries when full,
 * and inserts.
 */
using System.Buffers;
using System.Buffers.Binary;

namespace NorvaNo.ExecutorChannel;

/// <summary>
/// Explicit in-memory state machine for one-shot capability IDs. The narrow
/// locked section is the single source of truth for replay rejection; natural
/// expiry is the only eviction mechanism.
/// </summary>
public sealed class CapabilityConsumptionCache
{
    /// <summary>
    /// Maps each consumed ID to its expiry in Unix milliseconds; an entry is live while that value
    /// exceeds the caller's now.
    /// </summary>
    private readonly Dictionary<CapabilityIdKey, long> _entries;
    private readonly int _capacity;
    private readonly object _gate = new();

    public CapabilityConsumptionCache(int capacity = CapabilityEnvelopeConstants.ConsumptionCacheCapacity)
    {
        if (capacity <= 0 || capacity > CapabilityEnvelopeConstants.ConsumptionCacheCapacity)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity));
        }

        _capacity = capacity;
        _entries = new Dictionary<CapabilityIdKey, long>(capacity);
    }

    public int Capacity => _capacity;

    public int Count
    {
        get
        {
            lock (_gate)
            {
                return _entries.Count;
            }
        }
    }

    public CapabilityConsumptionResult TryConsume(
        ReadOnlySpan<byte> capabilityId,
        long expiresAtUnixMilliseconds,
        long nowUnixMilliseconds)
    {
        if (capabilityId.Length != CapabilityEnvelopeConstants.CapabilityIdSize)
        {
            return CapabilityConsumptionResult.InvalidCapabilityId;
        }

        if (expiresAtUnixMilliseconds <= nowUnixMilliseconds)
        {
            return CapabilityConsumptionResult.Expired;
        }

        var key = new CapabilityIdKey(capabilityId);
        // Lookup, removal, sweep and insert share one lock, so two concurrent presentations of one
        // ID cannot both be accepted.
        lock (_gate)
        {
            if (_entries.TryGetValue(key, out var existingExpiry))
            {
                // A live entry means replay; a lapsed one is removed so the ID can be accepted
                // again with its new expiry.
                if (existingExpiry > nowUnixMilliseconds)
                {
                    return CapabilityConsumptionResult.Duplicate;
                }

                _entries.Remove(key);
            }

            // The sweep runs only when full. Example: capacity 2 holding expiries 100 and 500 at
            // now 300 drops the first and admits the new ID; with both live, CapacityExceeded
            // follows.
            if (_entries.Count >= _capacity)
            {
                foreach (var expired in _entries
                    .Where(pair => pair.Value <= nowUnixMilliseconds)
                    .Select(pair => pair.Key)
                    .ToArray())
                {
                    _entries.Remove(expired);
                }
            }

            if (_entries.Count >= _capacity)
            {
                return CapabilityConsumptionResult.CapacityExceeded;
            }

            _entries.Add(key, expiresAtUnixMilliseconds);
            return CapabilityConsumptionResult.Accepted;
        }
    }

    /// <summary>
    /// Holds the ID as big-endian 64-bit words from offsets 0, 8, 16 and 24, giving value equality
    /// without keeping the caller's span.
    /// </summary>
    private readonly record struct CapabilityIdKey(
        ulong A,
        ulong B,
        ulong C,
        ulong D)
    {
        public CapabilityIdKey(ReadOnlySpan<byte> value)
            : this(
                BinaryPrimitives.ReadUInt64BigEndian(value),
                BinaryPrimitives.ReadUInt64BigEndian(value[8..]),
                BinaryPrimitives.ReadUInt64BigEndian(value[16..]),
                BinaryPrimitives.ReadUInt64BigEndian(value[24..]))
        {
        }
    }
}
