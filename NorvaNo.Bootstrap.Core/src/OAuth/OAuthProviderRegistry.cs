/*
 * Holds a process-wide map of OAuth providers keyed by Id with ordinal, case-sensitive matching;
 * one lock guards every read and write.
 */
namespace NorvaNo.Bootstrap.Core.OAuth;

public static class OAuthProviderRegistry
{
    private static readonly Dictionary<string, IOAuthProvider> s_providers = new(StringComparer.Ordinal);
    private static readonly object s_lock = new();

    public static void Register(IOAuthProvider provider)
    {
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentException.ThrowIfNullOrWhiteSpace(provider.Id);
        lock (s_lock)
        {
            // A duplicate Id replaces the earlier provider instead of throwing.
            s_providers[provider.Id] = provider;
        }
    }

    public static IOAuthProvider? Get(string id)
    {
        if (string.IsNullOrEmpty(id))
            return null;
        lock (s_lock)
        {
            return s_providers.TryGetValue(id, out var p) ? p : null;
        }
    }

    public static IReadOnlyCollection<string> RegisteredIds()
    {
        lock (s_lock)
        {
            // Copying the keys under the lock gives callers a snapshot that later registrations
            // won't change.
            return [.. s_providers.Keys];
        }
    }

    public static void Reset()
    {
        lock (s_lock)
        {
            s_providers.Clear();
        }
    }
}
