/*
 * At host startup, reads or creates the bridge secret in the gateway data directory, hashes it
 * with SHA-256 and writes one enabled agent registration per reserved bridge identity. The
 * database context comes from a scope created and disposed inside StartAsync. For each identity,
 * any existing row with the same AgentId is deleted and a new one inserted, so earlier Name, hash
 * or enabled values are not kept. If obtaining the secret throws InvalidOperationException,
 * seeding is logged as an error and skipped without failing startup. StopAsync does no work.
 */
using System.Security.Cryptography;
using System.Text;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.GatewayServer.Configuration;
using NorvaNo.GatewayServer.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace NorvaNo.GatewayServer.Authentication;

/// <summary>
/// Seeds the reserved MCP-bridge agent identities into <see cref="GatewayDbContext"/> at startup.
/// Each identity's SecretHash is the SHA-256 of the bridge secret kept in the gateway data
/// directory (see <see cref="OpenClawMcpBridgeConfig"/>). Existing registrations are replaced.
/// </summary>
internal sealed class McpBridgeAgentSeeder : IHostedService
{
    // Reserved identity ID that backs the OpenClaw MCP bridge.
    internal const string AgentId = "openclaw-mcp-bridge";

    /// <summary>
    /// Both identities get the same secret hash, so one bridge secret authenticates either of them.
    /// </summary>
    private static readonly (string AgentId, string AgentName)[] BridgeAgents =
    [
        (AgentId, "OpenClaw MCP Bridge"),
        ("hermes-mcp-bridge", "Hermes MCP Bridge"),
    ];

    private readonly IServiceProvider _serviceProvider;
    private readonly IOptions<GatewayOptions> _options;
    private readonly ILogger<McpBridgeAgentSeeder> _logger;

    public McpBridgeAgentSeeder(
        IServiceProvider serviceProvider,
        IOptions<GatewayOptions> options,
        ILogger<McpBridgeAgentSeeder> logger)
    {
        _serviceProvider = serviceProvider;
        _options = options;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        using var scope = _serviceProvider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GatewayDbContext>();

        // The seeded SecretHash is the SHA-256 of the bridge secret.
        string secretHash;
        // Only InvalidOperationException is caught here; any other exception from reading the
        // secret or hashing propagates out of StartAsync.
        try
        {
            var secretText =
                OpenClawMcpBridgeConfig.EnsureMcpBridgeSecret(_options.Value.DataDirectory);
            secretHash = ComputeSecretHash(secretText);
        }
        catch (InvalidOperationException exception)
        {
            _logger.LogError(
                exception,
                "MCP bridge agent seeding skipped: the bridge secret could not be read or created. Bridge authentication will fail until the next successful start.");
            return;
        }

        foreach (var (agentId, agentName) in BridgeAgents)
        {
            var existing = await db.Agents
                .FirstOrDefaultAsync(a => a.AgentId == agentId, cancellationToken)
                .ConfigureAwait(false);
            if (existing is not null)
            {
                // The delete is saved on its own before the fresh row is added, so each identity
                // goes through two SaveChangesAsync calls when a prior row exists.
                db.Agents.Remove(existing);
                await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                _logger.LogDebug(
                    "Removed existing MCP Bridge agent registration '{AgentId}' for re-seed.",
                    agentId);
            }

            db.Agents.Add(new AgentRegistration
            {
                AgentId = agentId,
                Name = agentName,
                SecretHash = secretHash,
                IsEnabled = true,
            });
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Seeded MCP Bridge agent '{AgentId}'.", agentId);
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private static string ComputeSecretHash(string secret)
    {
        var secretBytes = Encoding.UTF8.GetBytes(secret);
        var hashBytes = SHA256.HashData(secretBytes);
        // A 32-byte SHA-256 digest becomes 64 lowercase hex characters, which is the exact form
        // stored in SecretHash.
        return Convert.ToHexStringLower(hashBytes);
    }
}
