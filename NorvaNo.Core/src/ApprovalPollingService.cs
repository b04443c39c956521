using System.Net.Http.Json;

namespace NorvaNo.Core;

/// <summary>
/// Polls the daemon's pending-approvals endpoint and raises events when new
/// approvals appear. Used by the system tray to surface approval requests.
/// </summary>
public sealed class ApprovalPollingService : IDisposable
{
    /// <summary>
    /// Interval between polls; the first poll runs after InitialDelay.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(2);

    private readonly HttpClient _http;
    private readonly string _adminKey;
    private readonly int _port;
    private readonly System.Threading.Timer _timer;
    private int _lastKnownCount;
    /// <summary>1 while a poll runs; a timer tick that finds it set is skipped.</summary>
    private int _polling;
    private readonly HashSet<string> _knownApprovalIds = new();
    private volatile IReadOnlyList<ApprovalSummary> _currentPending = Array.Empty<ApprovalSummary>();

    /// <summary>Fires when the pending count changes.</summary>
    public event Action<int>? PendingCountChanged;

    /// <summary>Fires when new approval IDs are seen (not previously known).</summary>
    public event Action<IReadOnlyList<ApprovalSummary>>? NewApprovalsDetected;

    /// <summary>Current list of pending approvals (updated each poll).</summary>
    public IReadOnlyList<ApprovalSummary> CurrentPending => _currentPending;

    public ApprovalPollingService(string adminKey, int port = 5100)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(adminKey);
        _adminKey = adminKey;
        _port = port;
        // The 10-second timeout is longer than the 3-second poll interval; ticks that come while a
        // stalled poll is still in flight are skipped.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        _timer = new System.Threading.Timer(PollCallback, null, InitialDelay, Interval);
    }

    /// <summary>
    /// The timer calls this on a thread-pool thread and does not wait for the await, so a tick
    /// that finds the previous poll still running returns at once: one poll at a time touches the
    /// known-ID set. The catch below keeps any exception from escaping an async void method, where
    /// it would crash the process.
    /// </summary>
    private async void PollCallback(object? state)
    {
        if (Interlocked.Exchange(ref _polling, 1) == 1) return;
        try
        {
            var url = $"http://localhost:{_port}/api/approvals/pending";
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Add("X-Admin-Key", _adminKey);
            var response = await _http.SendAsync(request).ConfigureAwait(false);
            // A non-success status leaves the count, the known IDs and CurrentPending as they were
            // from the last good poll.
            if (!response.IsSuccessStatusCode) return;

            var approvals = await response.Content.ReadFromJsonAsync<List<PendingApprovalDto>>()
                .ConfigureAwait(false);
            if (approvals is null) return;

            var newCount = approvals.Count;
            var newApprovals = new List<ApprovalSummary>();
            var currentIds = new HashSet<string>();

            foreach (var a in approvals)
            {
                currentIds.Add(a.ApprovalId);
                // HashSet.Add returns true only for an ID not already known, so each approval is
                // reported as new once for as long as it stays pending.
                if (_knownApprovalIds.Add(a.ApprovalId))
                {
                    newApprovals.Add(ToSummary(a));
                }
            }

            // Prune IDs that are no longer pending (already resolved).
            _knownApprovalIds.IntersectWith(currentIds);

            // Replaced as a whole new list rather than edited in place, so readers of
            // CurrentPending on other threads always see a complete snapshot.
            _currentPending = approvals.Select(ToSummary).ToList();

            // Compared with the last count reported, not the last count seen; starting at zero
            // means an empty first poll raises nothing, and three pending on the first poll raises
            // 3.
            if (newCount != _lastKnownCount)
            {
                _lastKnownCount = newCount;
                PendingCountChanged?.Invoke(newCount);
            }

            if (newApprovals.Count > 0)
            {
                NewApprovalsDetected?.Invoke(newApprovals);
            }
        }
        catch
        {
            // Polling failures are silently ignored — the daemon may be restarting.
        }
        finally
        {
            Volatile.Write(ref _polling, 0);
        }
    }

    /// <summary>
    /// Approve a pending approval. Optionally issue a standing grant (workspace/process tier)
    /// in the same call so the next frame from this workspace doesn't re-fire approval.
    /// </summary>
    public async Task<bool> ApproveAsync(
        string approvalId,
        string canonicalActionHash,
        string? scope = null,
        string? processTier = null,
        string? workspaceTier = null)
    {
        try
        {
            // The ID is escaped because it becomes a path segment; a slash or question mark in it
            // would otherwise change the route.
            var url = $"http://localhost:{_port}/api/approvals/{Uri.EscapeDataString(approvalId)}/approve";
            var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.Add("X-Admin-Key", _adminKey);
            // Optional fields are added only when given, so the daemon sees them absent rather
            // than null; no grant fields means a plain one-off approval.
            var body = new Dictionary<string, object?>
            {
                ["canonicalActionHash"] = canonicalActionHash,
                ["reason"] = "Approved from tray",
            };
            if (scope is not null) body["scope"] = scope;
            if (processTier is not null) body["processTier"] = processTier;
            if (workspaceTier is not null) body["workspaceTier"] = workspaceTier;
            request.Content = JsonContent.Create(body);
            var response = await _http.SendAsync(request).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            // Network errors, timeouts and disposal all come back as false, the same as a rejected
            // request, so callers cannot tell them apart.
            return false;
        }
    }

    public async Task<bool> DenyAsync(string approvalId, string canonicalActionHash)
    {
        try
        {
            var url = $"http://localhost:{_port}/api/approvals/{Uri.EscapeDataString(approvalId)}/deny";
            var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.Add("X-Admin-Key", _adminKey);
            request.Content = JsonContent.Create(new { canonicalActionHash, reason = "Denied from tray" });
            var response = await _http.SendAsync(request).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Stopping the timer does not wait for a poll already running, which may then fail on the
    /// disposed client and be swallowed.
    /// </summary>
    public void Dispose()
    {
        _timer.Dispose();
        _http.Dispose();
    }

    /// <summary>
    /// A missing argument map becomes an empty one, and an access grant is kept only when both Kind
    /// and Target are present.
    /// </summary>
    private static ApprovalSummary ToSummary(PendingApprovalDto a) => new(
        ApprovalId: a.ApprovalId,
        Tool: a.Tool,
        Action: a.Action,
        CanonicalActionHash: a.CanonicalActionHash,
        Arguments: a.CanonicalisedArguments ?? new Dictionary<string, string>(),
        RequestedAt: a.RequestedAt,
        AccessGrant: a.AccessGrant is { Kind: not null, Target: not null }
            ? new AccessGrantInfo(a.AccessGrant.Kind, a.AccessGrant.Target)
            : null,
        ExecGrantTiers: a.ExecGrantTiers,
        WorkspaceGrantTiers: a.WorkspaceGrantTiers);

    // DTOs matching daemon's /api/approvals/pending response.
    private sealed record PendingApprovalDto
    {
        public required string ApprovalId { get; init; }
        public required string Tool { get; init; }
        public required string Action { get; init; }
        public required string CanonicalActionHash { get; init; }
        public Dictionary<string, string>? CanonicalisedArguments { get; init; }
        public DateTimeOffset RequestedAt { get; init; }
        public AccessGrantDto? AccessGrant { get; init; }
        public List<string>? ExecGrantTiers { get; init; }
        public List<string>? WorkspaceGrantTiers { get; init; }
    }

    /// <summary>Wire shape for AccessGrant inside PendingApprovalDto. Mirrors the daemon's inner record.</summary>
    private sealed record AccessGrantDto
    {
        public string? Kind { get; init; }
        public string? Target { get; init; }
    }
}

public sealed record ApprovalSummary(
    string ApprovalId,
    string Tool,
    string Action,
    string CanonicalActionHash,
    IReadOnlyDictionary<string, string> Arguments,
    DateTimeOffset RequestedAt,
    AccessGrantInfo? AccessGrant = null,
    IReadOnlyList<string>? ExecGrantTiers = null,
    IReadOnlyList<string>? WorkspaceGrantTiers = null);
