using System.Text.Json;
using Microsoft.AspNetCore.Identity;
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.GatewayServer.Authentication;

/// <summary>
/// Creates the remote operator account the setup wizard chose (IdentitySeedWriter): the user name
/// from &lt;data&gt;/setup/identity-seed.json, the password hash from the SecretStore. It runs at
/// start while no account exists; an existing account is never touched.
/// </summary>
public static class IdentitySeedImporter
{
    public static async Task ImportAsync(UserManager<IdentityUser> userManager, string dataDirectory, ILogger logger)
    {
        var seedPath = Path.Combine(dataDirectory, "setup", IdentitySeedWriter.SeedFileName);
        if (userManager.Users.Any() || !File.Exists(seedPath))
        {
            return;
        }

        using var seed = JsonDocument.Parse(await File.ReadAllTextAsync(seedPath).ConfigureAwait(false));
        var userName = seed.RootElement.GetProperty("userName").GetString();
        var secretId = seed.RootElement.TryGetProperty("passwordHashSecretId", out var id) ? id.GetString() : IdentitySeedWriter.PasswordHashSecretId;
        var (ok, passwordHash) = OpenClawMcpBridgeConfig.RunSecretStoreCommand(
            OpenClawMcpBridgeConfig.ResolveSecretStoreExePath(), $"get {secretId}");
        if (string.IsNullOrWhiteSpace(userName) || !ok || string.IsNullOrWhiteSpace(passwordHash))
        {
            logger.LogWarning("The operator account seed could not be read; no account was created.");
            return;
        }

        var result = await userManager.CreateAsync(new IdentityUser { UserName = userName, PasswordHash = passwordHash.Trim() }).ConfigureAwait(false);
        if (!result.Succeeded)
        {
            logger.LogWarning("The operator account seed was refused: {Errors}", string.Join(" ", result.Errors.Select(e => e.Description)));
            return;
        }

        logger.LogInformation("Operator account '{UserName}' created from the setup seed.", userName);
    }
}
