using System.Security.Cryptography;
using System.Text;

namespace NorvaNo.GatewayServer.Authentication;

/// <summary>
/// Issues one-time tickets that let Launchpad exchange a launch URL for a local-admin session
/// cookie without carrying the admin key in the URL.
///
/// The ticket is deliberately distinct from local sessions so URL-bar exposure has a narrow
/// blast radius. Outstanding tickets are bounded; consumption is single-use and constant-time.
/// </summary>
public sealed class LocalSessionBootstrapTickets
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(60);

    // Deep enough to absorb a click storm without becoming an unbounded diagnostic allocation.
    private const int MaxOutstanding = 16;

    private readonly TimeProvider _time;
    private readonly Lock _gate = new();
    private readonly List<Entry> _tickets = [];

    public LocalSessionBootstrapTickets(TimeProvider? timeProvider = null)
    {
        _time = timeProvider ?? TimeProvider.System;
    }

    public string Issue()
    {
        // 32 random bytes encode to 43 URL-safe characters once the single '=' pad is trimmed, so
        // the ticket fits in a query string unescaped.
        var value = Base64Url(RandomNumberGenerator.GetBytes(32));
        var now = _time.GetUtcNow();

        using (_gate.EnterScope())
        {
            PruneExpired(now);
            // When 16 tickets are live, the oldest is dropped so a new issue always succeeds.
            // Index 0 is the oldest because entries are only appended and pruning keeps their
            // order.
            if (_tickets.Count >= MaxOutstanding) _tickets.RemoveAt(0);
            _tickets.Add(new Entry(Encoding.UTF8.GetBytes(value), now + Lifetime));
        }

        return value;
    }

    public bool TryConsume(string? ticket)
    {
        if (string.IsNullOrEmpty(ticket)) return false;
        var candidate = Encoding.UTF8.GetBytes(ticket);
        var now = _time.GetUtcNow();

        using (_gate.EnterScope())
        {
            // Pruning first means a ticket stops matching at exactly its expiry instant, since
            // ExpiresUtc <= now counts as expired.
            PruneExpired(now);
            var match = -1;
            for (var i = 0; i < _tickets.Count; i++)
                if (CryptographicOperations.FixedTimeEquals(_tickets[i].Value, candidate))
                    match = i; // Scan every non-expired candidate so lookup work is independent of position.
            if (match < 0) return false;
            // Removing the match makes each ticket single-use, so a second redeem of the same
            // value returns false.
            _tickets.RemoveAt(match);
            return true;
        }
    }

    private void PruneExpired(DateTimeOffset now) =>
        _tickets.RemoveAll(entry => entry.ExpiresUtc <= now);

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private readonly record struct Entry(byte[] Value, DateTimeOffset ExpiresUtc);
}
