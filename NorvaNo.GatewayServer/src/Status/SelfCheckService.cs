using Microsoft.Extensions.Options;
using NorvaNo.GatewayServer.Audit;
using NorvaNo.GatewayServer.Configuration;
using NorvaNo.GatewayServer.Persistence;

namespace NorvaNo.GatewayServer.Status;

/// <summary>
/// The gateway's self-check: the database answers, the audit chain verifies and the data
/// directory exists. The status is "ok" when every check passes, else "degraded".
/// </summary>
public sealed class SelfCheckService(GatewayDbContext db, AuditSink audit, IOptions<GatewayOptions> options)
{
    public async Task<(string Status, IReadOnlyList<SelfCheckResult> Checks)> RunAsync(CancellationToken cancellationToken)
    {
        var checks = new List<SelfCheckResult>
        {
            new("database", await db.Database.CanConnectAsync(cancellationToken).ConfigureAwait(false)),
            new("audit_chain", (await audit.VerifyChainIntegrityDetailedAsync(cancellationToken).ConfigureAwait(false)).IsValid),
            new("data_directory", Directory.Exists(options.Value.DataDirectory)),
        };
        return (checks.All(c => c.Passed) ? "ok" : "degraded", checks);
    }
}
