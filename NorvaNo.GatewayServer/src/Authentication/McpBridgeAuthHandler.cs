/*
 * Authenticates requests carrying a Bearer token. It hashes the token with SHA-256 and compares
 * the lowercase hex result, in fixed time, against the stored secret hash of one enabled agent
 * record. A request with no Authorization header gets no result and is left to other schemes. A
 * non-Bearer or empty token, a missing or disabled agent row, or a hash mismatch fails. On success
 * the principal carries that agent's id and name, the role "Agent" and the method "McpBridgeAuth".
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using NorvaNo.GatewayServer.Persistence;
using Microsoft.AspNetCore.Authentication;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace NorvaNo.GatewayServer.Authentication;

/// <summary>
/// Authentication handler for the built-in MCP-over-HTTP endpoint.
/// Accepts Bearer token authentication using the openclaw-mcp-bridge agent
/// credentials stored in the agent database.
/// </summary>
public sealed class McpBridgeAuthHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    /// <summary>
    /// Looked up on every attempt; only a row with this id and IsEnabled set can authenticate.
    /// </summary>
    internal const string BridgeAgentId = "openclaw-mcp-bridge";

    private readonly GatewayDbContext _db;

    public McpBridgeAuthHandler(
        IOptionsMonitor<AuthenticationSchemeOptions> optionsMonitor,
        ILoggerFactory logger,
        System.Text.Encodings.Web.UrlEncoder encoder,
        GatewayDbContext db)
        : base(optionsMonitor, logger, encoder)
    {
        _db = db;
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // A missing or whitespace-only header gives NoResult rather than Fail, so this scheme
        // raises no error for such requests.
        if (!Request.Headers.TryGetValue("Authorization", out var authHeader) ||
            string.IsNullOrWhiteSpace(authHeader))
        {
            return AuthenticateResult.NoResult();
        }

        var header = authHeader.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return AuthenticateResult.Fail("Authorization header must use the Bearer scheme.");
        }

        // Removes the seven-character prefix matched case-insensitively above and trims, so
        // "bearer  abc " gives "abc"; "Bearer " followed by only spaces ends up empty and is
        // rejected below.
        var presented = header.Substring("Bearer ".Length).Trim();
        if (presented.Length == 0)
        {
            return AuthenticateResult.Fail("Bearer token is empty.");
        }

        // The row is read without change tracking and the query stops if the request is aborted.
        var bridgeAgent = await _db.Agents.AsNoTracking()
            .FirstOrDefaultAsync(a => a.AgentId == BridgeAgentId && a.IsEnabled, Context.RequestAborted)
            .ConfigureAwait(false);

        if (bridgeAgent is null)
        {
            Logger.LogWarning("MCP-over-HTTP auth failed: bridge agent '{AgentId}' is not registered.", BridgeAgentId);
            return AuthenticateResult.Fail("MCP bridge agent is not registered.");
        }

        // The stored SecretHash must be lowercase hex of SHA-256 over the UTF-8 token, 64
        // characters; an uppercase stored value never matches, and FixedTimeEquals returns false
        // on differing lengths.
        var presentedHash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(presented)));
        var matches = CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(presentedHash),
            Encoding.UTF8.GetBytes(bridgeAgent.SecretHash));

        if (!matches)
        {
            Logger.LogWarning("MCP-over-HTTP auth failed: invalid bearer secret.");
            return AuthenticateResult.Fail("Invalid bearer secret.");
        }

        var claims = new[]
        {
            new Claim(ClaimTypes.NameIdentifier, bridgeAgent.AgentId),
            new Claim(ClaimTypes.Name, bridgeAgent.Name),
            new Claim(ClaimTypes.Role, "Agent"),
            new Claim(ClaimTypes.AuthenticationMethod, "McpBridgeAuth"),
        };

        // Giving the identity an authentication type makes IsAuthenticated true; the ticket uses
        // the same string as its scheme name.
        var identity = new ClaimsIdentity(claims, "McpBridgeAuth");
        var ticket = new AuthenticationTicket(new ClaimsPrincipal(identity), "McpBridgeAuth");
        return AuthenticateResult.Success(ticket);
    }
}
