// NorvaNo SecretStoreService — macOS Keychain root-key protector.
//
// The "keychain" protector:
// the SecretStore root key rides the login keychain through the Security
// framework's `security` CLI under the single attribute set from
// norvano-policy.yaml . The dotnet
// runtime has no Keychain API, and NorvaNo's rules do not allow native
// P/Invoke — Carbon/Security C entry points are out of the governance
// surface — so the CLI is the honest boundary, same as the Windows
// CredentialStore and Linux Secret Service precedents.
//
// The root key is the `-w` value of a generic-password item under
// service="com.norvano.secretstore", account=<host login>, so it lives in
// the user's login keychain and unlocks with the session.
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Bootstrap.Core.Security;

/// <summary>
/// Stores the SecretStore root key in the macOS login keychain via the
/// <c>security</c> CLI.
/// </summary>
internal sealed class MacOsKeychainProtector : IRootKeyProtector
{
    public const string ProtectorId = "keychain";

    private const string Service = "com.norvano.secretstore";
    private const string SecurityTool = "security";

    // Stable per-user account for the login-keychain root-key item.
    private static string Account => System.Environment.UserName;

    public string Id => ProtectorId;

    // The login keychain is part of core macOS — the CLI ships in every macOS
    // installation, so the protector is available wherever the host is macOS.
    public bool IsAvailable => System.OperatingSystem.IsMacOS();

    // Stores the root key in the login keychain; -U updates an existing
    // item in place so repeated bootstraps keep a single secret-store item.
    public byte[] Protect(byte[] plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);

        // Same UTF-8 text assumption as the Secret Service protector: the key must decode and
        // re-encode unchanged.
        var secret = System.Text.Encoding.UTF8.GetString(plaintext);
        // The command goes on stdin to `security -i`, not argv, so the secret does not show in the
        // process list while the tool runs.
        var result = ProtectorProcess.Run(
            SecurityTool,
            ["-i"],
            stdin: $"add-generic-password -U -a {Quote(Account)} -s {Quote(Service)} -w {Quote(secret)}\n",
            timeoutMs: 10_000);
        if (!result.Success)
        {
            throw new InvalidOperationException(
                $"Failed to store SecretStore key in Keychain: {Describe(result)}");
        }

        // Returns an empty blob; Unprotect finds the item by account and service and never reads
        // the blob.
        return []; // Keychain blob — the secret itself lives in the keychain
    }

    // Unprotects: the login keychain unlocks to the stored root key.
    public byte[] Unprotect(byte[] blob)
    {
        var result = ProtectorProcess.Run(
            SecurityTool,
            ["find-generic-password", "-w", "-a", Account, "-s", Service],
            timeoutMs: 10_000);
        // Empty output is treated as failure so an empty root key is never accepted.
        if (!result.Success || string.IsNullOrWhiteSpace(result.StdOut))
        {
            throw new InvalidOperationException(
                $"Failed to read SecretStore key from Keychain: {Describe(result)}");
        }

        // find-generic-password -w prints the password followed by a newline, which Trim removes.
        return ProtectorProcess.ToKeyBytes(result.StdOut);
    }

    // A double-quoted word of the interactive command line, its backslashes and quotes escaped.
    private static string Quote(string value) =>
        "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    private static string Describe(ProtectorProcess.Result result) =>
        result.Started ? $"exit {result.ExitCode}: {result.StdErr.Trim()}" : "could not launch 'security'";
}
