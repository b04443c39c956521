namespace NorvaNo.Bootstrap.Core.Integrations;

/// <summary>
/// Reads, creates and deletes "named" SecretStore entries: entries keyed by a fixed id such as
/// <see cref="GatewayDbKeySecretId"/>, <see cref="ServerTlsPfxPasswordSecretId"/>, <see cref="IdentityDbKeySecretId"/>
/// or <see cref="IdentitySeedSecretId"/>, rather than by a per-instance key. All access goes through the SecretStore
/// executable resolved by <see cref="NorvaNo.Bootstrap.Core.Environment.OpenClawMcpBridgeConfig.ResolveSecretStoreExePath"/>.
/// </summary>
public static class NamedSecretStore
{
    /// <summary>SecretStore entry id for the Gateway DB key.</summary>
    public const string GatewayDbKeySecretId = "gateway/db-key";

    /// <summary>SecretStore entry id for the Gateway's local TLS PFX password.</summary>
    public const string ServerTlsPfxPasswordSecretId = "gateway/tls-pfx-password";

    /// <summary>SecretStore entry id for the Gateway identity DB key.</summary>
    public const string IdentityDbKeySecretId = "gateway/identity-db-key";

    /// <summary>SecretStore entry id for the server identity seed.</summary>
    public const string IdentitySeedSecretId = "server/identity-seed";

    /// <summary>
    /// Test hook — overrides resolution of the SecretStore executable path (null runs the real
    /// <see cref="NorvaNo.Bootstrap.Core.Environment.OpenClawMcpBridgeConfig.ResolveSecretStoreExePath"/>).
    /// </summary>
    internal static Func<string>? SecretStoreExeResolverOverride { get; set; }

    /// <summary>
    /// Test hook — overrides the SecretStore <c>get</c> invocation (null runs the real
    /// <see cref="IntegrationInstaller.RunSecretStoreGetAsync"/>).
    /// </summary>
    internal static Func<string, string, CancellationToken, Task<(bool Success, string Value)>>? GetOverride { get; set; }

    /// <summary>
    /// Test hook — overrides the SecretStore <c>set</c> invocation (null runs the real
    /// <see cref="IntegrationInstaller.RunSecretStoreSetAsync"/>).
    /// </summary>
    internal static Func<string, string, string, CancellationToken, Task<(bool Success, string? Error)>>? SetOverride { get; set; }

    /// <summary>
    /// Test hook — overrides the SecretStore <c>delete</c> invocation (null runs the generic async subcommand helper with
    /// <c>delete &lt;id&gt;</c>).
    /// </summary>
    internal static Func<string, string, CancellationToken, Task<(bool Success, string? Error)>>? DeleteOverride { get; set; }

    /// <summary>
    /// Ensures the SecretStore holds a non-empty value under <paramref name="secretId"/> and returns it (trimmed).
    ///
    /// Order of operations:
    ///   1. Resolve the SecretStore executable; if absent, return <c>(false, null, "...not found...")</c> — caller decides how to degrade.
    ///   2. Read the entry first; if the read succeeds with a non-empty value, return that value. If the read fails,
    ///      return an error without generating a new value.
    ///   3. Otherwise ensure the raw key via <see cref="NorvaNo.Bootstrap.Core.Environment.OpenClawMcpBridgeConfig.EnsureSecretStoreKey"/>,
    ///      generate a fresh value via <see cref="SecretGenerator.GenerateAdminKey"/> (32 characters), store it under
    ///      <paramref name="secretId"/>, and return it.
    /// </summary>
    public static async Task<(bool Success, string? Value, string? Error)> EnsureAsync(
        string dataDir,
        string secretId,
        CancellationToken ct = default)
    {
        // Both arguments are checked before any override or process call, so a blank id throws
        // instead of returning a failure tuple.
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDir);
        ArgumentException.ThrowIfNullOrWhiteSpace(secretId);

        // Overrides are read on every call, so a test hook that is set or cleared between calls
        // takes effect at once.
        var resolver = SecretStoreExeResolverOverride ??
            NorvaNo.Bootstrap.Core.Environment.OpenClawMcpBridgeConfig.ResolveSecretStoreExePath;
        var exe = resolver();
        if (string.IsNullOrWhiteSpace(exe))
        {
            return (false, null, $"SecretStore executable not found; cannot resolve secret '{secretId}'.");
        }

        var getValue = GetOverride ?? IntegrationInstaller.RunSecretStoreGetAsync;
        var setValue = SetOverride ?? IntegrationInstaller.RunSecretStoreSetAsync;

        // A whitespace-only value counts as missing and falls through to generation. A found value
        // is returned trimmed.
        var (ok, value) = await getValue(exe, secretId, ct).ConfigureAwait(false);
        if (ok && !string.IsNullOrWhiteSpace(value))
        {
            return (true, value.Trim(), null);
        }
        // A failed read does not prove the entry is absent, so nothing is generated here, because
        // writing a new value could replace a secret that still exists. On failure the second
        // tuple item carries the error text.
        if (!ok)
        {
            return (false, null, $"Could not read secret '{secretId}' from SecretStore (NOT regenerating): {value}");
        }

        // Only the generation path ensures the SecretStore key. Reads that find a value never call
        // it, and it runs before the new value is written.
        NorvaNo.Bootstrap.Core.Environment.OpenClawMcpBridgeConfig.EnsureSecretStoreKey(dataDir);
        var generated = SecretGenerator.GenerateAdminKey(32);
        // If this set fails, the generated value is dropped, so callers never get a value the
        // store does not hold.
        var (setOk, setError) = await setValue(exe, secretId, generated, ct).ConfigureAwait(false);
        if (!setOk)
        {
            return (false, null, $"Failed to store secret '{secretId}' in SecretStore: {setError}");
        }

        return (true, generated, null);
    }

    /// <summary>Blocking convenience around <see cref="EnsureAsync"/> — see its docs.</summary>
    public static (bool Success, string? Value, string? Error) Ensure(string dataDir, string secretId) =>
        EnsureAsync(dataDir, secretId, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// Reads the secret value for <paramref name="secretId"/> from SecretStore WITHOUT generating on miss. An empty value
    /// returns <c>Success=true, Value=null</c>; a failed read returns <c>Success=false, Value=null</c> with an error.
    /// </summary>
    public static async Task<(bool Success, string? Value, string? Error)> TryReadAsync(string secretId, CancellationToken ct = default)
    {
        // This takes no data directory because it never generates and never ensures the key.
        ArgumentException.ThrowIfNullOrWhiteSpace(secretId);
        var resolver = SecretStoreExeResolverOverride ??
            NorvaNo.Bootstrap.Core.Environment.OpenClawMcpBridgeConfig.ResolveSecretStoreExePath;
        var exe = resolver();
        if (string.IsNullOrWhiteSpace(exe))
        {
            return (false, null, $"SecretStore executable not found; cannot read secret '{secretId}'.");
        }

        var getValue = GetOverride ?? IntegrationInstaller.RunSecretStoreGetAsync;
        var (ok, value) = await getValue(exe, secretId, ct).ConfigureAwait(false);
        if (!ok)
        {
            // As in EnsureAsync, the second tuple item is the error text when the read fails.
            return (false, null, $"Could not read secret '{secretId}' from SecretStore: {value}");
        }

        // An empty or whitespace value reads as absent. That gives success with a null value,
        // which is distinct from a failed read.
        return string.IsNullOrWhiteSpace(value) ? (true, null, null) : (true, value.Trim(), null);
    }

    /// <summary>
    /// Deletes the named secret via the SecretStore <c>delete</c> subcommand.
    /// </summary>
    public static async Task<(bool Success, string? Error)> DeleteAsync(string secretId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(secretId);
        var resolver = SecretStoreExeResolverOverride ??
            NorvaNo.Bootstrap.Core.Environment.OpenClawMcpBridgeConfig.ResolveSecretStoreExePath;
        var exe = resolver();
        if (string.IsNullOrWhiteSpace(exe))
        {
            return (false, $"SecretStore executable not found; cannot delete secret '{secretId}'.");
        }

        // The override is copied to a local so the null check and the call use the same delegate
        // even if the hook changes in between.
        var deleteOverride = DeleteOverride;
        var (ok, error) = deleteOverride is not null
            ? await deleteOverride(exe, secretId, ct).ConfigureAwait(false)
            : await IntegrationInstaller.RunSecretStoreAsync(exe, ["delete", secretId], ct).ConfigureAwait(false);
        return ok ? (true, null) : (false, $"Failed to delete secret '{secretId}' from SecretStore: {error}");
    }
}
