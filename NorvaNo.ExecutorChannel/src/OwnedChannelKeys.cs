namespace NorvaNo.ExecutorChannel;

/// <summary>
/// The full key set of one channel generation, one key per purpose. Keys handed out by GetKey stay
/// owned by this set and are zeroed when it is disposed.
/// </summary>
public sealed class OwnedChannelKeys : IDisposable
{
    private Dictionary<ChannelKeyPurpose, OwnedSecretKey>? _keys;

    internal OwnedChannelKeys(Dictionary<ChannelKeyPurpose, OwnedSecretKey> keys)
    {
        _keys = keys;
    }

    public OwnedSecretKey GetKey(ChannelKeyPurpose purpose)
    {
        if (!(Volatile.Read(ref _keys) ?? throw new ObjectDisposedException(nameof(OwnedChannelKeys))).TryGetValue(purpose, out OwnedSecretKey? key))
        {
            throw new KeyNotFoundException($"The channel key set does not contain purpose {purpose}.");
        }
        return key;
    }

    public void Dispose()
    {
        Dictionary<ChannelKeyPurpose, OwnedSecretKey>? keys = Interlocked.Exchange(ref _keys, null);
        if (keys is null) return;
        foreach (OwnedSecretKey key in keys.Values) key.Dispose();
        keys.Clear();
    }
}
