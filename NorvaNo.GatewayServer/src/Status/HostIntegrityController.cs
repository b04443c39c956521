using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorvaNo.Contracts.HostTrust;
using NorvaNo.GatewayServer.Authentication;

namespace NorvaNo.GatewayServer.Status;

/// <summary>
/// POST /api/admin/host-integrity/report (X-Admin-Key): the host signals NorvaNo.Core's HostSignalReporter
/// collects, {signals: {os, architecture, runtime, privilegedProcess, debuggerAttached,
/// uptimeSeconds}, capturedAtUtc}. The score starts at 100; an attached debugger costs 50 and a
/// privileged (administrator or root) process 30. The report answers with the scored HostTrustReport.
/// </summary>
[ApiController]
[Authorize(Policy = AuthPolicies.AdminOrLocalSession)]
[Route("api/admin/host-integrity")]
public sealed class HostIntegrityController(HostIntegrityClient hostIntegrity) : ControllerBase
{
    private static readonly (string SignalId, string Name, int Impact, string Finding)[] Penalties =
    [
        ("debuggerAttached", "Debugger attached", -50, "A debugger is attached to the reporting process."),
        ("privilegedProcess", "Privileged process", -30, "The reporting process runs with administrator or root privileges."),
    ];

    [HttpPost("report")]
    public IActionResult Report([FromBody] HostSignalsReport body)
    {
        var signals = new List<TrustSignal>();
        foreach (var (signalId, name, impact, finding) in Penalties)
        {
            var present = body.Signals.TryGetValue(signalId, out var value) && value.ValueKind == JsonValueKind.True;
            signals.Add(new TrustSignal
            {
                SignalId = signalId,
                Name = name,
                Collected = body.Signals.ContainsKey(signalId),
                ScoreImpact = present ? impact : 0,
                Finding = present ? finding : null,
            });
        }

        var report = new HostTrustReport
        {
            Score = Math.Clamp(100 + signals.Sum(s => s.ScoreImpact), 0, 100),
            AssessedAt = body.CapturedAtUtc ?? DateTimeOffset.UtcNow,
            Signals = signals,
            Findings = signals.Where(s => s.Finding is not null).Select(s => s.Finding!).ToList(),
            IsComplete = signals.All(s => s.Collected),
        };
        hostIntegrity.Record(report);
        return Ok(report);
    }

    /// <summary>The reporter's body: the collected signals by name and when they were captured.</summary>
    public sealed record HostSignalsReport
    {
        public Dictionary<string, JsonElement> Signals { get; init; } = [];
        public DateTimeOffset? CapturedAtUtc { get; init; }
    }
}
