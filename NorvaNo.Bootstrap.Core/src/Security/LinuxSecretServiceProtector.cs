// NorvaNo SecretStoreService — Linux Secret Service root-key protector.
//
// The "secret-service" protector:
// the SecretStore root key rides the desktop session's Secret
// Service (org.freedesktop.secrets) through the `secret-tool` CLI, under the
// single attribute set from norvano-policy.yaml . The dotnet runtime has no Secret Service
// API, and NorvaNo's rules do not allow native P/Invoke — libsecret's C
// API is out of the governance surface — so the CLI is the honest
// boundary, mirroring the Windows CredentialStore precedent.
//
// Headless / Secret-Service-less hosts fail closed: IsAvailable probes a full
// store/lookup/clear round trip (secret-tool ships without an installation
// guarantee, and a locked or absent collection must not pass preflight).
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Bootstrap.Core.Security;

/// <summary>
/// Stores the SecretStore root key in the Linux Secret Service via <c>secret-tool</c>.
/// </summary>
internal sealed class LinuxSecretServiceProtector : IRootKeyProtector
{
    /// <summary>
    /// Public so callers can match a stored protector id against this protector without an
    /// instance.
    /// </summary>
    public const string ProtectorId = "secret-service";

    private const string SecretTool = "secret-tool";
    private const string Label = "NorvaNo SecretStore root key";
    private const string ServiceAttr = "service";
    /// <summary>
    /// The same service value as the macOS keychain item, so both platforms address the root key
    /// under one service name.
    /// </summary>
    private const string ServiceValue = "com.norvano.secretstore";
    private const string AccountAttr = "account";

    // Stable per-user account for the login-visible root-key entry.
    private static string Account => System.Environment.UserName;

    public string Id => ProtectorId;

    // True only on Linux with a reachable, working Secret Service collection
    // that round-trips an item: store → lookup → clear.
    public bool IsAvailable
    {
        get
        {
            if (!System.OperatingSystem.IsLinux())
            {
                return false;
            }

            // The probe writes under the fixed account "availability-probe", never the user's
            // account, so a preflight check cannot overwrite a real stored root key.
            const string probeValue = "norvano-probe";
            try
            {
                var store = ProtectorProcess.Run(
                    SecretTool,
                    ["store", $"--label={Label} (probe)", ServiceAttr, ServiceValue, AccountAttr, "availability-probe"],
                    stdin: probeValue,
                    timeoutMs: 10_000);
                // A failed store means no writable collection (absent, locked or headless
                // session), so the probe stops before lookup and clear.
                if (!store.Success)
                {
                    return false;
                }

                var lookup = ProtectorProcess.Run(
                    SecretTool,
                    ["lookup", ServiceAttr, ServiceValue, AccountAttr, "availability-probe"],
                    timeoutMs: 10_000);
                // The clear result is ignored: availability rests only on the lookup, and a
                // leftover probe item does not make the service unusable.
                ProtectorProcess.Run(
                    SecretTool,
                    ["clear", ServiceAttr, ServiceValue, AccountAttr, "availability-probe"],
                    timeoutMs: 10_000);

                // The stored value must come back exactly; trimming removes the trailing line
                // terminator the CLI adds to its output.
                return lookup.Success && string.Equals(lookup.StdOut.Trim(), probeValue, StringComparison.Ordinal);
            }
            catch
            {
                // Any exception, including a missing secret-tool binary surfaced by the runner,
                // counts as unavailable rather than escaping preflight.
                return false;
            }
        }
    }

    // Stores the root key in the Secret Service — the value is protected by the session's
    // login-keyring semantics rather than a user profile key, so there is no
    // BootstrapInstallation profile key (empty blob).
    public byte[] Protect(byte[] plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);

        // The root key is assumed to be valid UTF-8 text; bytes that are not valid UTF-8 would be
        // replaced during decoding and not survive the round trip.
        var secret = System.Text.Encoding.UTF8.GetString(plaintext);
        // The secret goes on stdin, not argv, so it does not show in the process list.
        var result = ProtectorProcess.Run(
            SecretTool,
            ["store", $"--label={Label}", ServiceAttr, ServiceValue, AccountAttr, Account],
            stdin: secret,
            timeoutMs: 10_000);
        if (!result.Success)
        {
            throw new InvalidOperationException(
                $"Failed to store SecretStore key in Secret Service: {Describe(result)}");
        }

        // The empty array is the blob handed back to the caller; Unprotect ignores its blob and
        // reads the keyring instead.
        return []; // Secret Service blob — the secret itself lives in the keyring
    }

    // Unprotects: the session's Secret Service unlocks to the stored root key.
    public byte[] Unprotect(byte[] blob)
    {
        var result = ProtectorProcess.Run(
            SecretTool,
            ["lookup", ServiceAttr, ServiceValue, AccountAttr, Account],
            timeoutMs: 10_000);
        // A zero exit with empty or whitespace output is treated as a missing key, so an empty key
        // is never returned.
        if (!result.Success || string.IsNullOrWhiteSpace(result.StdOut))
        {
            throw new InvalidOperationException(
                $"Failed to read SecretStore key from Secret Service: {Describe(result)}");
        }

        // Trim strips the CLI line terminator, but it would also strip leading or trailing
        // whitespace that was part of the stored key.
        return ProtectorProcess.ToKeyBytes(result.StdOut);
    }

    /// <summary>
    /// Started false means the tool never ran, so there is no exit code or stderr worth reporting.
    /// </summary>
    private static string Describe(ProtectorProcess.Result result) =>
        result.Started ? $"exit {result.ExitCode}: {result.StdErr.Trim()}" : "could not launch 'secret-tool'";
}
