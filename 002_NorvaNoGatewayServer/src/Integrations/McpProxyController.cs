using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorvaNo.GatewayServer.Audit;
using NorvaNo.GatewayServer.Authentication;

namespace NorvaNo.GatewayServer.Integrations;

/// <summary>
/// The routes 005 McpProxy calls with the admin key (ProxyGatewayClient): its audit events.
/// </summary>
[ApiController]
[Route("api/proxy")]
[Authorize(Policy = AuthPolicies.AdminRequired)]
public sealed class McpProxyController : ControllerBase
{
    private readonly AuditSink _audit;

    public McpProxyController(AuditSink audit)
    {
        _audit = audit;
    }

    [HttpPost("audit/event")]
    public async Task<IActionResult> AuditEvent([FromBody] ProxyAuditEventRequest request, CancellationToken cancellationToken)
    {
        var appended = await _audit.AppendAsync(
            request.EventType,
            request.CorrelationId,
            request.Message,
            tool: request.ToolName,
            canonicalActionHash: request.CanonicalActionHash,
            cancellationToken: cancellationToken).ConfigureAwait(false);
        return Ok(new { event_id = appended.EventId });
    }
}
