namespace NorvaNo.GatewayServer.Cost.Failover;

/// <summary>
/// `norvano cost failover status` 의 응답 — 서버의 현재 fs-failover 제어 상태
/// 전체. 어댑터 연동 감지(`FailoverAgentStateDto`)와 최근 조정 이력
/// (`FailoverAdjustmentDto`)을 함께 돌려준다.
/// </summary>
public sealed record FailoverStatusDto
{
    public required string ConnectionState { get; init; }
    public required bool Writable { get; init; }
    public required bool HasAdminScope { get; init; }

    /// <summary>`fs-failover` 엔진의 전체 기능 토글.</summary>
    public required bool EnableFailoverTuning { get; init; }

    /// <summary>활성 운영 프로필.</summary>
    public required string Profile { get; init; }

    /// <summary>`fs-failover` 회로 차단기(kill switch) engage 여부.</summary>
    public required bool KillSwitchEngaged { get; init; }

    /// <summary>현재 윈도우의 잔여 write 예산.</summary>
    public required int WritesRemainingInWindow { get; init; }

    /// <summary>타깃별 effective 값/출처.</summary>
    public required FailoverTargetsDto Targets { get; init; }

    /// <summary>env 값이 다음 시작 시 적용되는지 여부(기본값 true).</summary>
    public bool EnvAppliesOnNextStart { get; init; } = true;

    /// <summary>감지 가능한 에이전트/채팅 어댑터의 연동/활성 상태.</summary>
    public required IReadOnlyList<FailoverAgentStateDto> Agents { get; init; }

    /// <summary>최근 fs-failover 조정 이력.</summary>
    public required IReadOnlyList<FailoverAdjustmentDto> RecentAdjustments { get; init; }

    /// <summary>최근 fs-failover 제어 게이트 허용/거절 이력.</summary>
    public required IReadOnlyList<NorvaNo.GatewayServer.Cost.Tuning.GateDecisionDto> RecentGateDecisions { get; init; }

    /// <summary>
    /// Carries the collector snapshot's State, one of "idle", "healthy" or "degraded".
    /// </summary>
    public required string CollectorState { get; init; }
    public string? CollectorLastError { get; init; }
    public DateTimeOffset? CollectorLastPollAt { get; init; }

    /// <summary>구독형 provider의 현재 quota 경고 요약.</summary>
    public required IReadOnlyList<ProviderQuotaWarningDto> QuotaWarnings { get; init; }
}

/// <summary>
/// `norvano cost failover events` 의 응답 — 최근 이력 + 오늘 건수 요약.
/// </summary>
public sealed record FailoverEventsDto
{
    public required string Period { get; init; }
    public required IReadOnlyList<FailoverEventDto> Recent { get; init; }
    public required IReadOnlyList<FailoverCountDto> TodayCounts { get; init; }
}

/// <summary>
/// 구독형 provider 하나에 대한 quota 경고 1건 — 수집 스냅샷에 함께 보관된다.
/// </summary>
public sealed record ProviderQuotaWarning
{
    /// <summary>예: <c>"claude"</c>, <c>"codex"</c>.</summary>
    public required string Provider { get; init; }

    /// <summary>Null when unknown.</summary>
    public double? PercentRemaining { get; init; }

    /// <summary>서버가 완성한 최종 표시 문장.</summary>
    public required string Message { get; init; }
}

/// <summary>
/// fs-failover status의 최신 수집 상태 — 수집자가 성공/실패 시점에 이
/// record를 갱신한다.
/// </summary>
public sealed record FailoverCollectorSnapshot
{
    /// <summary>"idle" | "healthy" | "degraded".</summary>
    public required string State { get; init; }
    public string? LastError { get; init; }
    /// <summary>
    /// Null only while idle, since both RecordSuccess and RecordFailure set it to the current UTC
    /// time.
    /// </summary>
    public DateTimeOffset? LastPollAt { get; init; }
    /// <summary>
    /// Defaults to empty, not null, so a snapshot built without warnings still yields a list to
    /// enumerate.
    /// </summary>
    public IReadOnlyList<ProviderQuotaWarning> QuotaWarnings { get; init; } = Array.Empty<ProviderQuotaWarning>();
}

/// <summary>
/// fs-failover status의 최신 수집 상태 holder. 수집자가 성공·실패를 기록하고,
/// status 표면이 이 상태를 읽는다.
/// </summary>
public sealed class FailoverCollectorStatus
{
    /// <summary>
    /// Both writers swap the whole snapshot under this lock, so readers never see a State from one
    /// poll paired with a LastError from another.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Before any poll finishes, State is "idle" with no error, no poll time and an empty warning
    /// list.
    /// </summary>
    private FailoverCollectorSnapshot _snapshot = new() { State = "idle" };

    public FailoverCollectorSnapshot Snapshot
    {
        // The snapshot is an immutable record, so callers may hold the returned instance without
        // the lock; later polls replace it rather than mutate it.
        get { lock (_lock) return _snapshot; }
    }

    public void RecordSuccess(IReadOnlyList<ProviderQuotaWarning> quotaWarnings)
    {
        lock (_lock)
        {
            // A success builds a fresh snapshot, so LastError is cleared and QuotaWarnings is
            // replaced by the given list, with no merging with earlier warnings.
            _snapshot = new FailoverCollectorSnapshot
            {
                State = "healthy",
                LastError = null,
                LastPollAt = DateTimeOffset.UtcNow,
                QuotaWarnings = quotaWarnings,
            };
        }
    }

    public void RecordFailure(string error)
    {
        lock (_lock)
        {
            // A failure keeps the previous QuotaWarnings through the `with` copy, so the last
            // successful warnings stay visible while State is "degraded"; LastPollAt still moves
            // to the failure time.
            _snapshot = _snapshot with
            {
                State = "degraded",
                LastError = error,
                LastPollAt = DateTimeOffset.UtcNow,
            };
        }
    }
}
