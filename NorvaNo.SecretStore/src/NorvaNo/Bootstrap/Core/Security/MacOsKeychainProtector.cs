using NorvaNo.Bootstrap.Core;
using System.Text;

namespace NorvaNo.Bootstrap.Core.Security;

/// <summary>
/// Keeps the key as a login keychain generic password under this service and the user name. Protect
/// returns an empty blob and Unprotect ignores its argument.
/// </summary>
internal sealed class MacOsKeychainProtector : IRootKeyProtector
{
    public const string ProtectorId = "keychain";

    private const string Service = "com.norvano.secretstore";
    private const string SecurityTool = "security";
    private const int TimeoutMs = 10000;

    private static string Account => Environment.UserName;

    public string Id => ProtectorId;

    // Trusted only on platforms where a real Keychain exists; never attempt to run `security`
    // elsewhere.
    public bool IsAvailable => OperatingSystem.IsMacOS();

    public byte[] Protect(byte[] plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);

        // The key must be UTF-8 text, since it is decoded and passed as the -w value.
        var password = Encoding.UTF8.GetString(plaintext);

        // -U updates the item if it already exists. The command goes on stdin to `security -i`,
        // not argv, so the key does not show in the process list.
        var result = ProtectorProcess.Run(
            SecurityTool,
            new[] { "-i" },
            $"add-generic-password -U -a {Quote(Account)} -s {Quote(Service)} -w {Quote(password)}\n",
            TimeoutMs);

        if (!result.Success)
        {
            throw new InvalidOperationException($"Failed to store SecretStore key in Keychain: {Describe(result)}");
        }

        return Array.Empty<byte>();
    }

    public byte[] Unprotect(byte[] blob)
    {
        var result = ProtectorProcess.Run(
            SecurityTool,
            new[] { "find-generic-password", "-w", "-a", Account, "-s", Service },
            null,
            TimeoutMs);

        // Whitespace-only output counts as a missing key, not as an empty one.
        if (!result.Success || string.IsNullOrWhiteSpace(result.StdOut))
        {
            throw new InvalidOperationException($"Failed to read SecretStore key from Keychain: {Describe(result)}");
        }

        return ProtectorProcess.ToKeyBytes(result.StdOut);
    }

    // A double-quoted word of the interactive command line, its backslashes and quotes escaped.
    private static string Quote(string value) =>
        "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    private static string Describe(ProtectorProcess.Result result) =>
        result.Started ? $"exit {result.ExitCode}: {result.StdErr.Trim()}" : $"could not launch '{SecurityTool}'";
}
