using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using NorvaNo.Bootstrap.Core.Policy;
using NorvaNo.Common.Canonicalization;
using NorvaNo.Common.Time;
using NorvaNo.Contracts.Approvals;
using NorvaNo.Contracts.Audit;
using NorvaNo.Contracts.Origin;
using NorvaNo.Contracts.Tools;
using NorvaNo.GatewayServer.Audit;
using NorvaNo.GatewayServer.Configuration;
using NorvaNo.GatewayServer.Persistence;

namespace NorvaNo.GatewayServer.Approvals;

/// <summary>
/// The approvals table: one pending approval per canonical action hash, resolved once to Approved,
/// Denied or Expired (an approval still pending past ExpiresAt). An approved approval is consumed by
/// the one execution it allows; its continuation is claimed once by whoever re-drives the held
/// request. Every transition is audited and wakes the requests waiting on it.
/// </summary>
public sealed class ApprovalStore(
    GatewayDbContext db,
    AuditSink audit,
    ApprovalWaitRegistry waits,
    IClock clock,
    IOptions<GatewayOptions> options)
{
    private static readonly string[] ExecGrantTiers = ["once", "exact-argv", "binary"];

    public async Task<ApprovalRequest?> GetByIdAsync(string approvalId, CancellationToken cancellationToken)
    {
        await ExpireStaleAsync(cancellationToken).ConfigureAwait(false);
        var entity = await db.Approvals.AsNoTracking()
            .FirstOrDefaultAsync(a => a.ApprovalId == approvalId, cancellationToken).ConfigureAwait(false);
        return entity is null ? null : ToContract(entity);
    }

    public async Task<IReadOnlyList<ApprovalRequest>> ListPendingAsync(CancellationToken cancellationToken)
    {
        await ExpireStaleAsync(cancellationToken).ConfigureAwait(false);
        var pending = await db.Approvals.AsNoTracking()
            .Where(a => a.Status == ApprovalStatus.Pending)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        return pending.OrderBy(a => a.RequestedAt).Select(ToContract).ToList();
    }

    /// <summary>The pending approval for this action hash, or a new one; Created tells which.</summary>
    public async Task<(ApprovalRequest Approval, bool Created)> FindOrCreatePendingAsync(
        ApprovalRequest request,
        CancellationToken cancellationToken)
    {
        await ExpireStaleAsync(cancellationToken).ConfigureAwait(false);
        var existing = await FindPendingAsync(request.CanonicalActionHash, cancellationToken).ConfigureAwait(false);
        if (existing is not null)
        {
            return (ToContract(existing), false);
        }

        var now = clock.UtcNow;
        var entity = new ApprovalEntity
        {
            ApprovalId = Guid.NewGuid().ToString("N"),
            CorrelationId = request.CorrelationId,
            Tool = request.Tool,
            Action = request.Action,
            CanonicalActionHash = request.CanonicalActionHash,
            CanonicalisedArgumentsJson = JsonSerializer.Serialize(request.CanonicalisedArguments),
            HostTrustScore = request.HostTrustScore,
            PolicyReasonCodesJson = JsonSerializer.Serialize(request.PolicyReasonCodes),
            RequestedAt = now,
            Status = ApprovalStatus.Pending,
            ExpiresAt = now.AddSeconds(options.Value.ApprovalTimeoutSeconds),
            AgentId = request.AgentId,
            OriginTriggerSource = request.OriginTriggerSource,
            OriginChannel = request.OriginChannel,
            OriginSender = request.OriginSender,
        };
        db.Approvals.Add(entity);
        try
        {
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (DbUpdateException)
        {
            // Another request created the pending approval for this hash first (IX_Approvals_Pending_Hash).
            db.Entry(entity).State = EntityState.Detached;
            existing = await FindPendingAsync(request.CanonicalActionHash, cancellationToken).ConfigureAwait(false);
            if (existing is null) throw;
            return (ToContract(existing), false);
        }

        await audit.AppendAsync(AuditEventType.ApprovalRequested, entity.CorrelationId,
            $"Approval requested for {entity.Tool}.{entity.Action}", entity.AgentId, entity.Tool, entity.Action,
            entity.CanonicalActionHash, Origin(entity), cancellationToken, approvalId: entity.ApprovalId).ConfigureAwait(false);
        return (ToContract(entity), true);
    }

    /// <summary>Marks the approved (or, when asked, denied) not yet used approval for this hash as used and returns it, or null when there is none.</summary>
    public async Task<ApprovalRequest?> TryConsumeApprovedAsync(string canonicalActionHash, CancellationToken cancellationToken, ApprovalStatus status = ApprovalStatus.Approved)
    {
        var candidates = await db.Approvals
            .Where(a => a.CanonicalActionHash == canonicalActionHash && a.Status == status && a.ConsumedAt == null)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var candidate in candidates.OrderBy(a => a.ResolvedAt))
        {
            var claimed = await db.Approvals
                .Where(a => a.ApprovalId == candidate.ApprovalId && a.ConsumedAt == null)
                .ExecuteUpdateAsync(s => s.SetProperty(a => a.ConsumedAt, clock.UtcNow), cancellationToken).ConfigureAwait(false);
            if (claimed == 1)
            {
                return ToContract(candidate);
            }
        }

        return null;
    }

    /// <summary>Claims the right to re-drive the request held on this approval; true only for the first caller.</summary>
    public async Task<bool> TryClaimContinuationAsync(string approvalId, CancellationToken cancellationToken) =>
        await db.Approvals
            .Where(a => a.ApprovalId == approvalId && a.ContinuationClaimedAt == null)
            .ExecuteUpdateAsync(s => s.SetProperty(a => a.ContinuationClaimedAt, clock.UtcNow), cancellationToken)
            .ConfigureAwait(false) == 1;

    /// <summary>
    /// Approves or denies a pending approval. Returns null when it does not exist; Changed is false
    /// when it had already left Pending (its status is returned as it stands).
    /// </summary>
    public async Task<(ApprovalRequest Approval, bool Changed)?> ResolveAsync(
        string approvalId,
        bool approve,
        string? reason,
        CancellationToken cancellationToken)
    {
        await ExpireStaleAsync(cancellationToken).ConfigureAwait(false);
        var entity = await db.Approvals.FirstOrDefaultAsync(a => a.ApprovalId == approvalId, cancellationToken).ConfigureAwait(false);
        if (entity is null)
        {
            return null;
        }
        if (entity.Status != ApprovalStatus.Pending)
        {
            return (ToContract(entity), false);
        }

        // Only a row still pending changes, so a decision racing the expiry sweep cannot overwrite it.
        var status = approve ? ApprovalStatus.Approved : ApprovalStatus.Denied;
        var resolvedAt = clock.UtcNow;
        var changed = await db.Approvals
            .Where(a => a.ApprovalId == approvalId && a.Status == ApprovalStatus.Pending)
            .ExecuteUpdateAsync(s => s
                .SetProperty(a => a.Status, status)
                .SetProperty(a => a.ResolvedAt, resolvedAt)
                .SetProperty(a => a.ResolutionReason, reason), cancellationToken).ConfigureAwait(false);
        await db.Entry(entity).ReloadAsync(cancellationToken).ConfigureAwait(false);
        if (changed == 0)
        {
            return (ToContract(entity), false);
        }

        await audit.AppendAsync(approve ? AuditEventType.ApprovalGranted : AuditEventType.ApprovalDenied, entity.CorrelationId,
            $"Approval {(approve ? "granted" : "denied")}: {reason ?? "no reason given"}", entity.AgentId, entity.Tool, entity.Action,
            entity.CanonicalActionHash, Origin(entity), cancellationToken, approvalId: entity.ApprovalId).ConfigureAwait(false);
        waits.Signal(entity.ApprovalId, entity.Status);
        return (ToContract(entity), true);
    }

    /// <summary>Turns every pending approval past its expiry into Expired (TimedOut), audits it and wakes its waiters.</summary>
    public async Task<int> ExpireStaleAsync(CancellationToken cancellationToken)
    {
        var now = clock.UtcNow;
        var pending = await db.Approvals.AsNoTracking()
            .Where(a => a.Status == ApprovalStatus.Pending && a.ExpiresAt != null)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var expired = 0;
        foreach (var entity in pending.Where(a => a.ExpiresAt <= now))
        {
            // Conditional, so a sweep and a request expiring the same row audit it once.
            if (await db.Approvals
                .Where(a => a.ApprovalId == entity.ApprovalId && a.Status == ApprovalStatus.Pending)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(a => a.Status, ApprovalStatus.Expired)
                    .SetProperty(a => a.ResolvedAt, now)
                    .SetProperty(a => a.ResolutionReason, "timed out"), cancellationToken).ConfigureAwait(false) == 0)
            {
                continue;
            }

            expired++;
            await audit.AppendAsync(AuditEventType.ApprovalExpired, entity.CorrelationId,
                $"Approval for {entity.Tool}.{entity.Action} timed out unresolved", entity.AgentId, entity.Tool, entity.Action,
                entity.CanonicalActionHash, Origin(entity), cancellationToken, approvalId: entity.ApprovalId).ConfigureAwait(false);
            waits.Signal(entity.ApprovalId, ApprovalStatus.Expired);
        }

        return expired;
    }

    private Task<ApprovalEntity?> FindPendingAsync(string canonicalActionHash, CancellationToken cancellationToken) =>
        db.Approvals.FirstOrDefaultAsync(a => a.CanonicalActionHash == canonicalActionHash && a.Status == ApprovalStatus.Pending, cancellationToken);

    private static OriginContext? Origin(ApprovalEntity entity) =>
        Enum.TryParse<TriggerSource>(entity.OriginTriggerSource, out var source)
            ? new OriginContext(source, entity.OriginChannel, entity.OriginSender)
            : null;

    /// <summary>
    /// Exec approvals offer "once", "exact-argv" and, unless the program is an interpreter or shell
    /// (any arguments would be arbitrary code), "binary".
    /// </summary>
    private static ApprovalRequest ToContract(ApprovalEntity entity)
    {
        var arguments = JsonSerializer.Deserialize<Dictionary<string, string>>(entity.CanonicalisedArgumentsJson) ?? [];
        IReadOnlyList<string>? execTiers = null;
        if (entity.Tool == nameof(ToolCategory.Process))
        {
            var program = arguments.GetValueOrDefault(ArgvNormalizer.ProgramKey) ?? string.Empty;
            execTiers = program.Length > 0 && ExecBinCatalog.IsInterpreterOrDanger(ArgvNormalizer.ProgramBasename(program))
                ? ExecGrantTiers[..2]
                : ExecGrantTiers;
        }

        return new ApprovalRequest
        {
            ApprovalId = entity.ApprovalId,
            CorrelationId = entity.CorrelationId,
            Tool = entity.Tool,
            Action = entity.Action,
            CanonicalActionHash = entity.CanonicalActionHash,
            CanonicalisedArguments = arguments,
            HostTrustScore = entity.HostTrustScore,
            PolicyReasonCodes = string.IsNullOrEmpty(entity.PolicyReasonCodesJson)
                ? []
                : JsonSerializer.Deserialize<List<string>>(entity.PolicyReasonCodesJson) ?? [],
            RequestedAt = entity.RequestedAt,
            Status = entity.Status,
            ExpiresAt = entity.ExpiresAt,
            AgentId = entity.AgentId,
            OriginTriggerSource = entity.OriginTriggerSource,
            OriginChannel = entity.OriginChannel,
            OriginSender = entity.OriginSender,
            ExecGrantTiers = execTiers,
        };
    }
}
