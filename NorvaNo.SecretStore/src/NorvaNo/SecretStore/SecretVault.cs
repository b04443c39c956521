using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorvaNo.Bootstrap.Core;

namespace NorvaNo.SecretStore;

/// <summary>
/// The encrypted secret file <c>&lt;data&gt;/db/secretstore.vault</c>: the id→value map as JSON,
/// sealed with AES-GCM under a key derived (HKDF-SHA256) from NORVANO_SECRETSTORE_KEY. Layout:
/// magic, salt (16), nonce (12), tag (16), ciphertext. A key that does not open the file throws
/// <see cref="VaultKeyException"/>; the file is owner-only.
/// </summary>
internal sealed class SecretVault
{
    private static readonly byte[] Magic = "NVSS1"u8.ToArray();
    private static readonly byte[] KeyInfo = "NorvaNo.SecretStore vault v1"u8.ToArray();
    private const int SaltSize = 16;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly string _path;
    private readonly string _vaultKey;

    public SecretVault(string dataDir, string vaultKey)
    {
        _path = Path.Combine(dataDir, "db", "secretstore.vault");
        _vaultKey = vaultKey;
    }

    /// <summary>Reads the stored map; an absent vault is empty.</summary>
    public Dictionary<string, string> Load()
    {
        if (!File.Exists(_path))
            return new Dictionary<string, string>(StringComparer.Ordinal);

        var data = File.ReadAllBytes(_path);
        var header = Magic.Length + SaltSize + NonceSize + TagSize;
        if (data.Length < header || !data.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new InvalidDataException($"'{_path}' is not a SecretStore vault.");

        var salt = data.AsSpan(Magic.Length, SaltSize);
        var nonce = data.AsSpan(Magic.Length + SaltSize, NonceSize);
        var tag = data.AsSpan(Magic.Length + SaltSize + NonceSize, TagSize);
        var cipher = data.AsSpan(header);
        var plain = new byte[cipher.Length];
        try
        {
            using var aes = new AesGcm(DeriveKey(salt), TagSize);
            aes.Decrypt(nonce, cipher, tag, plain);
        }
        catch (AuthenticationTagMismatchException)
        {
            throw new VaultKeyException();
        }

        return JsonSerializer.Deserialize(plain, ExportJsonContext.Default.DictionaryStringString)
               ?? new Dictionary<string, string>(StringComparer.Ordinal);
    }

    /// <summary>Seals the map with a fresh salt and nonce and replaces the file in one move.</summary>
    public void Save(Dictionary<string, string> secrets)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(secrets, ExportJsonContext.Default.DictionaryStringString);
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var tag = new byte[TagSize];
        var cipher = new byte[plain.Length];
        using (var aes = new AesGcm(DeriveKey(salt), TagSize))
            aes.Encrypt(nonce, plain, cipher, tag);

        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temp = _path + ".tmp";
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(Magic);
            stream.Write(salt);
            stream.Write(nonce);
            stream.Write(tag);
            stream.Write(cipher);
        }

        KeyFilePermissions.Restrict(temp);
        File.Move(temp, _path, overwrite: true);
    }

    /// <summary>
    /// Holds the vault's lock file for one read-modify-write, so concurrent SecretStore runs do
    /// not lose each other's writes.
    /// </summary>
    public IDisposable Lock()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            try
            {
                return new FileStream(_path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(50);
            }
        }
    }

    private byte[] DeriveKey(ReadOnlySpan<byte> salt)
    {
        var key = new byte[32];
        HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(_vaultKey), key, salt, KeyInfo);
        return key;
    }
}
