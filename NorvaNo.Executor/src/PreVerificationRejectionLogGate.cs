namespace NorvaNo.Executor;

/// <summary>
/// Sheds verification-rejection *diagnostic* lines during a burst of
/// rejected frames. Unlike <see cref="DirectRejectionAggregator"/> this is
/// deliberately NOT an audit path: only the local log *line rate* is bounded.
/// Keyed by reason only (nonce/signature hash are unique per attempt by
/// definition and would defeat the point), reset per window, up to 32 tracked
/// keys so a client rotating reasons cannot grow this unboundedly. The caller
/// still always applies the uniform rejection response and records the audit
/// event; only the log line is shed.
/// </summary>
internal sealed class PreVerificationRejectionLogGate
{
    // Injectable clock so the 60 s window bucket needs no real 60 s wait.
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Windows align to Unix-epoch multiples of 60 s. For example, now = 125_000 ms gives
    /// windowStart 120_000, the same for every call up to 179_999.
    /// </summary>
    internal const long WindowMilliseconds = 60_000;
    private const int MaxTrackedKeys = 32;

    private struct WindowState
    {
        public long WindowStart;
        public long SuppressedInWindow;
    }

    /// <summary>
    /// Guards _windows. Both the window check and the update happen under it, so concurrent
    /// rejections cannot both emit the first line of a window.
    /// </summary>
    private readonly object _sync;
    private readonly Dictionary<string, WindowState> _windows;

    public PreVerificationRejectionLogGate(TimeProvider timeProvider)
    {
        _timeProvider = timeProvider;
        _sync = new object();
        _windows = new Dictionary<string, WindowState>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Checks the applicable window and updates it in one critical section.
    /// When a fresh window opens, <paramref name="suppressedSincePriorLine"/>
    /// returns how many same-reason lines were shed since this key's last
    /// emitted line (0 for a key seen for the first time).
    /// </summary>
    public bool ShouldLog(string reasonKey, out long suppressedSincePriorLine)
    {
        var now = _timeProvider.GetUtcNow().ToUnixTimeMilliseconds();
        var windowStart = now - (now % WindowMilliseconds);

        lock (_sync)
        {
            if (_windows.TryGetValue(reasonKey, out var current))
            {
                // Within the current window only the first line per reason is emitted; later ones
                // are counted here.
                if (current.WindowStart == windowStart)
                {
                    current.SuppressedInWindow++;
                    _windows[reasonKey] = current;
                    suppressedSincePriorLine = 0;
                    return false;
                }

                // Reports the count from the key's last active window, even if several idle
                // windows passed in between, then resets for the new window.
                suppressedSincePriorLine = current.SuppressedInWindow;
                _windows[reasonKey] = new WindowState
                {
                    WindowStart = windowStart,
                    SuppressedInWindow = 0,
                };
                return true;
            }

            // Entries are never removed. Once 32 reasons are tracked, a new reason is always shed,
            // while existing reasons keep one line per window.
            if (_windows.Count >= MaxTrackedKeys)
            {
                suppressedSincePriorLine = 0;
                return false;
            }

            _windows[reasonKey] = new WindowState
            {
                WindowStart = windowStart,
                SuppressedInWindow = 0,
            };
            suppressedSincePriorLine = 0;
            return true;
        }
    }
}
