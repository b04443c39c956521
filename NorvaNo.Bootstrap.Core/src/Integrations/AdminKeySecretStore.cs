using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Bootstrap.Core.Integrations;

/// <summary>
/// Ensures the Inference Server admin key exists as the single
/// SecretStore value <c>proxy/admin-key</c> and returns its plaintext.
///
/// Guards against the fail-quiet-then-rotate trap: if the admin key
/// already exists in SecretStore, it is REUSED — it is NEVER regenerated
/// on a read failure. Regenerating while the owner has a different value
/// persisted would desync SecretStore from the running server and lock
/// the operator out of their own local inference engine.
/// </summary>
public static class AdminKeySecretStore
{
    /// <summary>
    /// The SecretStore value id for the Inference Server admin key.
    /// </summary>
    public const string SecretStoreId = "proxy/admin-key";

    /// <summary>Test/override hook for the SecretStore executable path.</summary>
    internal static Func<string?>? SecretStoreExeResolverOverride { get; set; }

    /// <summary>Test/override hook to intercept <c>get</c> calls.</summary>
    internal static Func<string, string, CancellationToken, Task<(bool, string?)>>? GetOverride { get; set; }

    /// <summary>Test/override hook to intercept <c>set</c> calls.</summary>
    internal static Func<string, string, string, CancellationToken, Task<(bool, string)>>? SetOverride { get; set; }

    /// <summary>
    /// Ensures <c>proxy/admin-key</c> exists in SecretStore and returns its
    /// plaintext value. Reuses an existing value; writes one only on a
    /// successful "not found" read.
    /// </summary>
    public static async Task<(bool Ensured, string? AdminKey, string? Error)> EnsureAsync(
        string dataDir,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDir);

        // Resolve the SecretStore executable first.
        var secretStoreExeResolver = SecretStoreExeResolverOverride
            ?? OpenClawMcpBridgeConfig.ResolveSecretStoreExePath;
        var exePath = secretStoreExeResolver();
        if (string.IsNullOrWhiteSpace(exePath))
        {
            return (false, null, "SecretStore executable not found; cannot resolve the admin key.");
        }

        // Read-first. Never regenerate on read failure.
        var getDelegate = GetOverride ?? IntegrationInstaller.RunSecretStoreGetAsync;
        var setDelegate = SetOverride ?? IntegrationInstaller.RunSecretStoreSetAsync;

        var (existOk, existing) = await getDelegate(exePath, SecretStoreId, ct).ConfigureAwait(false);
        if (existOk && !string.IsNullOrWhiteSpace(existing))
        {
            // A stored value is trimmed, so whitespace written around it by the store is dropped.
            return (true, existing.Trim(), null);
        }

        // Only a read that succeeded with empty output counts as not found; any failed read stops
        // here so an existing key is never overwritten.
        if (!existOk)
        {
            // Could not read SecretStore. Fail loudly — never rotate toward a
            // plaintext that may desync from the server's stored value.
            return (
                false,
                null,
                "Could not read the admin key from SecretStore (NOT regenerating): " + existing);
        }

        // Authoritative "not found": generate and persist once.
        var adminKey = SecretGenerator.GenerateAdminKey(32);

        var (setOk, setErr) = await setDelegate(exePath, SecretStoreId, adminKey, ct).ConfigureAwait(false);
        if (!setOk)
        {
            return (false, null, "Failed to store admin key in SecretStore: " + setErr);
        }

        return (true, adminKey, null);
    }

    /// <summary>Synchronous wrapper over <see cref="EnsureAsync"/>.</summary>
    public static (bool Ensured, string? AdminKey, string? Error) Ensure(string dataDir)
    {
        // Blocks the calling thread; it can deadlock when called from a context that the awaited
        // work must return to.
        return EnsureAsync(dataDir).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Same as <see cref="EnsureAsync"/>, but resolves the SecretStore
    /// executable and runs its commands through injected delegates.
    /// </summary>
    public static (bool Ensured, string? AdminKey, string? Error) Ensure(
        string dataDir,
        Func<string?> resolveSecretStoreExe,
        Func<string, string, (bool Success, string Output)> runSecretStore)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDir);
        ArgumentNullException.ThrowIfNull(resolveSecretStoreExe);
        ArgumentNullException.ThrowIfNull(runSecretStore);

        var exePath = resolveSecretStoreExe();

        // Unlike the async path, an empty or whitespace path is not rejected here and is passed on
        // to the runner.
        if (exePath is null)
        {
            return (false, null, "SecretStore executable not found; cannot resolve the admin key.");
        }

        var (existOk, existing) = runSecretStore(exePath, $"get {SecretStoreId}");

        if (existOk && !string.IsNullOrWhiteSpace(existing))
        {
            return (true, existing.Trim(), null);
        }

        if (!existOk)
        {
            return (
                false,
                null,
                "Could not read the admin key from SecretStore (NOT regenerating): " + existing);
        }

        var adminKey = SecretGenerator.GenerateAdminKey(32);

        // The key travels inside a single argument string, so the runner must split it the same
        // way as the get command.
        var (setOk, setOut) = runSecretStore(exePath, $"set {SecretStoreId} {adminKey}");

        if (!setOk)
        {
            return (false, null, "Failed to store admin key in SecretStore: " + setOut);
        }

        return (true, adminKey, null);
    }

    /// <summary>
    /// Overwrites the admin key stored in SecretStore.
    /// </summary>
    public static async Task<(bool Success, string? Error)> SetAsync(
        string dataDir,
        string adminKey,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDir);
        ArgumentException.ThrowIfNullOrWhiteSpace(adminKey);

        // Make sure the SecretStore key is in place before writing.
        OpenClawMcpBridgeConfig.EnsureSecretStoreKey(dataDir);

        var secretStoreExeResolver = SecretStoreExeResolverOverride
            ?? OpenClawMcpBridgeConfig.ResolveSecretStoreExePath;
        var exePath = secretStoreExeResolver();

        if (string.IsNullOrWhiteSpace(exePath))
        {
            return (false, "SecretStore executable not found; cannot store the admin key.");
        }

        var setDelegate = SetOverride ?? IntegrationInstaller.RunSecretStoreSetAsync;
        // The key is trimmed before storing, matching the trim applied on every read.
        var (ok, error) = await setDelegate(exePath, SecretStoreId, adminKey.Trim(), ct).ConfigureAwait(false);
        if (!ok)
        {
            return (false, error);
        }

        return (true, null);
    }

    /// <summary>
    /// Low-level read of the admin key from SecretStore using only injected
    /// delegates. No process creation occurs in this method itself; the
    /// delegates are responsible for isolation.
    /// </summary>
    public static string? Read(
        Func<string?> resolveSecretStoreExe,
        Func<string, string, (bool Success, string Output)> runSecretStore)
    {
        ArgumentNullException.ThrowIfNull(resolveSecretStoreExe);
        ArgumentNullException.ThrowIfNull(runSecretStore);

        var exePath = resolveSecretStoreExe();

        if (exePath is null)
        {
            return null;
        }

        var (ok, output) = runSecretStore(exePath, $"get {SecretStoreId}");

        // A failed read and an empty value both give null, so callers cannot tell them apart.
        if (!ok || string.IsNullOrWhiteSpace(output))
        {
            return null;
        }

        return output.Trim();
    }
}
