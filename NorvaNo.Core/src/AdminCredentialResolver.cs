using NorvaNo.Bootstrap.Core.Integrations;

using BootstrapAppDataResolver = NorvaNo.Bootstrap.Core.Environment.AppDataResolver;

namespace NorvaNo.Core;

/// <summary>Resolves the NorvaNo admin key from the shared SecretStore.</summary>
public sealed class SecretResolver
{
    /// <summary>Resolves the admin key for the given data root.</summary>
    /// <param name="dataRoot">Data root whose SecretStore holds the admin key.
    /// Must not be null or whitespace.</param>
    public static SecretResolveResult Resolve(string dataRoot)
    {
        // Whitespace is rejected here, before any SecretStore access.
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        // Ensure is called on each resolve, with no caching of the result in this class.
        var (success, key, error) = AdminKeySecretStore.Ensure(dataRoot);

        // A successful store call that returns a blank key is still treated as a failure, so
        // AdminKey is never blank when Success is true.
        if (!success || string.IsNullOrWhiteSpace(key))
        {
            return new SecretResolveResult
            {
                Success = false,
                Error = error ?? "Admin key could not be resolved from SecretStore.",
                DiagnosticHint = "Admin key not in SecretStore; re-run the SetupWizard to provision it.",
                KeyPath = "proxy/admin-key",
            };
        }

        return new SecretResolveResult
        {
            Success = true,
            AdminKey = key,
            KeyPath = "proxy/admin-key",
        };
    }

    /// <summary>Resolve using the default data root.</summary>
    public static SecretResolveResult ResolveFromEnvironment()
    {
        // The data root depends on whether development mode is detected, so dev and normal runs
        // read different stores.
        return Resolve(BootstrapAppDataResolver.ResolveCore(BootstrapAppDataResolver.IsDevelopmentMode()));
    }
}

/// <summary>
/// Result of resolving the NorvaNo admin key from the shared SecretStore.
/// </summary>
public sealed record SecretResolveResult
{
    /// <summary>True when the admin key resolved to a non-empty value.</summary>
    public required bool Success { get; init; }

    /// <summary>The resolved admin key value; null when discovery failed.</summary>
    public string? AdminKey { get; init; }

    /// <summary>User-visible error message when resolution failed; null on success.</summary>
    public string? Error { get; init; }

    /// <summary>
    /// Diagnostic hint for the repair path when resolution failed.
    /// </summary>
    public string? DiagnosticHint { get; init; }

    /// <summary>
    /// Which key was checked to determine resolvability — for the
    /// log line. Canonical path is <c>proxy/admin-key</c>.
    /// </summary>
    public string? KeyPath { get; init; }
}
