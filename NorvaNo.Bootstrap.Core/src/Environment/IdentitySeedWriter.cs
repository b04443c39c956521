/*
 * Stores the remote account chosen at install time so the gateway can create it on its first
 * start. Write checks its inputs, makes sure the SecretStore vault key exists, stores the password
 * hash under PasswordHashSecretId, and only then writes the seed file naming the user and that
 * secret id. WriteAsync runs Write on the thread pool with the real SecretStore lookup and runner,
 * which Write takes as delegates.
 */
using System.Text.Json;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Leaves the remote account chosen at install time for the gateway's first start: the password
/// hash goes into the SecretStore (<c>gateway/identity-seed-password-hash</c>), the user name and
/// time into <c>&lt;data&gt;/setup/identity-seed.json</c> (owner-only).
/// </summary>
public static class IdentitySeedWriter
{
    public const string PasswordHashSecretId = "gateway/identity-seed-password-hash";
    public const string SeedFileName = "identity-seed.json";

    /// <summary>
    /// The token goes to Task.Run, so it can cancel the work only before it starts.
    /// </summary>
    public static Task<(bool Success, string Detail)> WriteAsync(
        string dataDirectory,
        string userName,
        string passwordHash,
        CancellationToken ct) =>
        Task.Run(() => Write(dataDirectory, userName, passwordHash,
            OpenClawMcpBridgeConfig.ResolveSecretStoreExePath, OpenClawMcpBridgeConfig.RunSecretStoreCommand), ct);

    internal static (bool Success, string Detail) Write(
        string dataDirectory,
        string userName,
        string passwordHash,
        Func<string?> resolveSecretStoreExe,
        Func<string?, string, (bool ok, string output)> runSecretStore)
    {
        if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(passwordHash))
            return (false, "A user name and a password hash are required.");

        OpenClawMcpBridgeConfig.EnsureSecretStoreKey(dataDirectory);
        var exe = resolveSecretStoreExe();
        if (string.IsNullOrWhiteSpace(exe))
            return (false, "SecretStore executable not found");

        var (stored, output) = runSecretStore(exe, $"set {PasswordHashSecretId} {passwordHash}");
        if (!stored)
            return (false, "SecretStore refused the credential: " + output);

        // The file is written only after the hash was stored, so it never names a secret that the
        // set did not accept.
        try
        {
            var dir = Path.Combine(dataDirectory, "setup");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, SeedFileName);
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(new
            {
                userName = userName.Trim(),
                passwordHashSecretId = PasswordHashSecretId,
                createdUtc = DateTimeOffset.UtcNow,
            }));
            // Permissions are narrowed on the temp file before the move, so the final name never
            // holds the seed with wider access.
            KeyFilePermissions.Restrict(path + ".tmp");
            File.Move(path + ".tmp", path, overwrite: true);
            return (true, "Account seed stored for the gateway's first start.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (false, ex.Message);
        }
    }
}
