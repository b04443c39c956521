using System.Globalization;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using NorvaNo.Common.Security;
using NorvaNo.GatewayServer.Persistence;

namespace NorvaNo.GatewayServer.Authentication;

/// <summary>
/// Scheme AgentAuth: a registered, enabled agent signs "{agentId}:{timestamp}:{nonce}" with
/// HMAC-SHA256 keyed by its stored SecretHash (hex SHA-256 of its secret) and sends the lowercase
/// hex tag in X-Agent-Signature. The timestamp (Unix seconds) must be within five minutes and the
/// nonce is accepted once (NonceReplayGuard). Grants the role Agent.
/// </summary>
public sealed class AgentAuthHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> optionsMonitor,
    ILoggerFactory logger,
    UrlEncoder encoder,
    GatewayDbContext db,
    NonceReplayGuard nonces)
    : AuthenticationHandler<AuthenticationSchemeOptions>(optionsMonitor, logger, encoder)
{
    private static readonly TimeSpan MaxClockSkew = TimeSpan.FromMinutes(5);

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var agentId = Request.Headers[AuthHeaders.AgentId].ToString();
        if (string.IsNullOrWhiteSpace(agentId))
        {
            return AuthenticateResult.NoResult();
        }

        var signature = Request.Headers[AuthHeaders.AgentSignature].ToString();
        var nonce = Request.Headers[AuthHeaders.AgentNonce].ToString();
        var timestampText = Request.Headers[AuthHeaders.AgentTimestamp].ToString();
        // NumberStyles.None accepts digits only, with no sign or spaces. The exact header text,
        // not the parsed number, is what goes into the signed string.
        if (string.IsNullOrWhiteSpace(signature) || string.IsNullOrWhiteSpace(nonce) ||
            !long.TryParse(timestampText, NumberStyles.None, CultureInfo.InvariantCulture, out var timestamp))
        {
            return AuthenticateResult.Fail("Agent signature headers are incomplete.");
        }

        // Duration() makes the window symmetric. A timestamp up to five minutes ahead of or behind
        // the server clock passes.
        if ((DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(timestamp)).Duration() > MaxClockSkew)
        {
            return AuthenticateResult.Fail("Agent timestamp is outside the allowed window.");
        }

        // Disabled agents are treated the same as unknown ones.
        var agent = await db.Agents.AsNoTracking()
            .FirstOrDefaultAsync(a => a.AgentId == agentId && a.IsEnabled, Context.RequestAborted)
            .ConfigureAwait(false);
        if (agent is null)
        {
            return AuthenticateResult.Fail("Agent is not registered.");
        }

        // The HMAC key is the UTF-8 bytes of the stored hex hash text, not the bytes it encodes.
        // Lowercasing the presented tag lets uppercase hex match as well.
        if (!HmacSigner.Verify($"{agentId}:{timestampText}:{nonce}", Encoding.UTF8.GetBytes(agent.SecretHash), signature.ToLowerInvariant()))
        {
            return AuthenticateResult.Fail("Invalid agent signature.");
        }

        // The nonce is consumed only after the signature verifies, so unsigned requests cannot use
        // up nonces. A duplicate fails even when correctly signed.
        if (!nonces.TryConsume(nonce))
        {
            return AuthenticateResult.Fail("Agent nonce was already used.");
        }

        var identity = new ClaimsIdentity(
            [
                new Claim(ClaimTypes.NameIdentifier, agent.AgentId),
                new Claim(ClaimTypes.Name, agent.Name),
                new Claim(ClaimTypes.Role, "Agent"),
                new Claim(ClaimTypes.AuthenticationMethod, AuthSchemes.Agent),
            ],
            AuthSchemes.Agent);
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), AuthSchemes.Agent));
    }
}
