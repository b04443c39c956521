using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Bootstrap.Core.Integrations;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace NorvaNo.GatewayServer.Integrations;

/// <summary>
/// Startup-time safety net for the proxy admin key: ensures the generated secret exists in the SecretStore once, before anything
/// can ask for it. Failure to seed here is logged, not fatal.
/// </summary>
internal sealed class McpProxyAdminKeySeeder : IHostedService
{
    private readonly ILogger<McpProxyAdminKeySeeder> logger;

    public McpProxyAdminKeySeeder(ILogger<McpProxyAdminKeySeeder> logger)
    {
        this.logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Kept inside the try, so a failure to resolve the directory is also logged instead of
            // stopping host startup.
            string dataDirectory = OpenClawService.GetNorvaNoDataDirectory();
            (bool success, string? _, string error) = await AdminKeySecretStore.EnsureAsync(dataDirectory, cancellationToken).ConfigureAwait(false);
            if (!success)
            {
                this.logger.LogWarning(
                    "Failed to ensure proxy admin key in SecretStore: {Error}. New proxy installs will fall back to failing fast at spawn time.",
                    error);
            }
        }
        catch (Exception ex)
        {
            // Never throw out of a hosted service's StartAsync.
            this.logger.LogError(ex, "Failed to seed proxy admin key into SecretStore. New proxy installs will fall back to failing fast at spawn time.");
        }
    }

    /// <summary>
    /// Nothing is held open, so there is nothing to release on shutdown.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
