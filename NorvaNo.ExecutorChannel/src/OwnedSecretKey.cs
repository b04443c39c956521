using System.Security.Cryptography;

namespace NorvaNo.ExecutorChannel;

/// <summary>
/// A secret key held in a pinned buffer that this instance owns; Dispose zeroes it, after which
/// every accessor throws.
/// </summary>
public sealed class OwnedSecretKey : IDisposable
{
    private byte[]? _key;

    public OwnedSecretKey(ReadOnlySpan<byte> key)
    {
        if (key.IsEmpty) throw new ArgumentException("A secret key cannot be empty.", nameof(key));
        // Pinned so the garbage collector never leaves an unzeroed copy behind when it compacts.
        _key = GC.AllocateArray<byte>(key.Length, pinned: true);
        key.CopyTo(_key);
    }

    public int Length => Key.Length;

    public ReadOnlySpan<byte> GetSpan() => Key;

    public OwnedSecretKey Copy() => new(Key);

    public void Dispose()
    {
        byte[]? key = Interlocked.Exchange(ref _key, null);
        if (key is not null) CryptographicOperations.ZeroMemory(key);
    }

    private byte[] Key => Volatile.Read(ref _key) ?? throw new ObjectDisposedException(nameof(OwnedSecretKey));
}
