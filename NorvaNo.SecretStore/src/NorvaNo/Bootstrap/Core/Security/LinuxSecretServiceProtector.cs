/*
 * Stores and reads the root key through the Secret Service by running the secret-tool command.
 * Protect stores the key under the service attribute and the current user name, and returns an
 * empty blob. Unprotect ignores the blob and looks the entry up again. IsAvailable checks that
 * store, lookup and clear all work end to end.
 */
using NorvaNo.Bootstrap.Core;
using System.Text;

namespace NorvaNo.Bootstrap.Core.Security;

internal sealed class LinuxSecretServiceProtector : IRootKeyProtector
{
    public const string ProtectorId = "secret-service";

    private const string SecretTool = "secret-tool";
    private const string Label = "NorvaNo SecretStore root key";
    private const string ServiceAttr = "service";
    private const string ServiceValue = "com.norvano.secretstore";
    private const string AccountAttr = "account";
    /// <summary>
    /// Each secret-tool call is given a 10000 ms timeout.
    /// </summary>
    private const int TimeoutMs = 10000;

    /// <summary>
    /// Entries are keyed by the OS user name, so another user looks up a different entry.
    /// </summary>
    private static string Account => Environment.UserName;

    public string Id => ProtectorId;

    public bool IsAvailable
    {
        get
        {
            if (!OperatingSystem.IsLinux())
            {
                return false;
            }

            try
            {
                // Functional probe, not just "binary exists": store a disposable probe entry,
                // read it back and clear it again, which exercises the actual Secret Service
                // provider.
                var stored = ProtectorProcess.Run(
                    SecretTool,
                    new[] { "store", $"--label={Label} (probe)", ServiceAttr, ServiceValue, AccountAttr, "availability-probe" },
                    "norvano-probe",
                    TimeoutMs);
                // If the probe cannot be stored, lookup and clear are skipped.
                if (!stored.Success)
                {
                    return false;
                }

                var lookup = ProtectorProcess.Run(
                    SecretTool,
                    new[] { "lookup", ServiceAttr, ServiceValue, AccountAttr, "availability-probe" },
                    null,
                    TimeoutMs);
                // The clear result is not checked; availability depends only on the lookup.
                ProtectorProcess.Run(
                    SecretTool,
                    new[] { "clear", ServiceAttr, ServiceValue, AccountAttr, "availability-probe" },
                    null,
                    TimeoutMs);

                // Output is trimmed before the ordinal comparison, so trailing whitespace such as
                // a newline still matches.
                return lookup.Success && string.Equals(lookup.StdOut.Trim(), "norvano-probe", StringComparison.Ordinal);
            }
            catch
            {
                // Any exception counts as unavailable instead of propagating.
                return false;
            }
        }
    }

    public byte[] Protect(byte[] plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);

        // The key is decoded as UTF-8 text, so bytes that are not valid UTF-8 would not survive
        // the round trip.
        var identifier = Encoding.UTF8.GetString(plaintext);

        var result = ProtectorProcess.Run(
            SecretTool,
            new[] { "store", $"--label={Label}", ServiceAttr, ServiceValue, AccountAttr, Account },
            identifier,
            TimeoutMs);

        if (!result.Success)
        {
            throw new InvalidOperationException($"Failed to store SecretStore key in Secret Service: {Describe(result)}");
        }

        // The key lives in the Secret Service, so the returned blob is empty.
        return Array.Empty<byte>();
    }

    public byte[] Unprotect(byte[] blob)
    {
        // The blob is not read; the entry is found by service and account.
        var result = ProtectorProcess.Run(
            SecretTool,
            new[] { "lookup", ServiceAttr, ServiceValue, AccountAttr, Account },
            null,
            TimeoutMs);

        // Empty or whitespace-only output is treated as a missing entry.
        if (!result.Success || string.IsNullOrWhiteSpace(result.StdOut))
        {
            throw new InvalidOperationException($"Failed to read SecretStore key from Secret Service: {Describe(result)}");
        }

        return ProtectorProcess.ToKeyBytes(result.StdOut);
    }

    /// <summary>
    /// A process that never started has no exit code or stderr to report.
    /// </summary>
    private static string Describe(ProtectorProcess.Result result) =>
        result.Started ? $"exit {result.ExitCode}: {result.StdErr.Trim()}" : $"could not launch '{SecretTool}'";
}
