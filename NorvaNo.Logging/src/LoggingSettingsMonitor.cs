namespace NorvaNo.Logging;

/// <summary>
/// Why a <see cref="LoggingSettingsChange"/> was published — lets the flipper word its log
/// line for an expiry→normal flip differently from a direct mode change, while the level
/// actuation is identical for both.
/// </summary>
public enum LoggingSettingsChangeReason
{
    /// <summary>Any other settled change (a file edit or a direct re-read).</summary>
    ContentChanged,
    /// <summary>
    /// The expiry timer's re-read found the support window over and the effective mode back
    /// at <see cref="LoggingMode.Normal"/> — the bounded auto-revert.
    /// </summary>
    SupportModeExpired,
}

/// <summary>
/// One settled observation of <c>logging-settings.json</c>.
/// </summary>
public sealed record LoggingSettingsChange(
    LoggingSettings Previous,
    LoggingSettings Current,
    LoggingSettingsChangeReason Reason);

/// <summary>
/// Watches <c>&lt;dataRoot&gt;\config</c> for changes to the settings file and keeps the
/// process's effective logging settings (mode incl. support-mode auto-revert, category
/// overrides) current, raising <see cref="Changed"/> only when
/// <see cref="LoggingSettings.ContentEquals"/> fails. No Serilog coupling; no file locks
/// (read-only observation).
/// </summary>
public sealed class LoggingSettingsMonitor : IDisposable
{
    /// <summary>
    /// Example: writes at 0, 100 and 200 ms settle into a single apply at about 450 ms.
    /// </summary>
    private static readonly TimeSpan DebounceDelay = TimeSpan.FromMilliseconds(250);

    private readonly string _dataRoot;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Guards Current, the watcher, both timers and _disposed.
    /// </summary>
    private readonly Lock _sync = new();

    private FileSystemWatcher? _watcher;
    private ITimer? _debounceTimer;
    private ITimer? _expiryTimer;
    private bool _disposed;

    public LoggingSettingsMonitor(string dataRoot, TimeProvider? timeProvider = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        _dataRoot = dataRoot;
        _timeProvider = timeProvider ?? TimeProvider.System;
        // Read here so that Current is valid before Start and before any event has arrived.
        Current = LoggingSettings.Read(dataRoot, _timeProvider.GetUtcNow());
    }

    /// <summary>The settings currently in effect (after support-mode normalization).</summary>
    public LoggingSettings Current { get; private set; }

    /// <summary>
    /// Signals only when <see cref="LoggingSettings.ContentEquals"/> fails.
    /// </summary>
    /// <remarks>
    /// Raised on the timer thread after the internal lock has been released; a throwing
    /// subscriber is ignored.
    /// </remarks>
    public event Action<LoggingSettingsChange>? Changed;

    /// <summary>
    /// Raised when the <c>FileSystemWatcher</c> reports an error. The watcher may then have
    /// stopped, and <see cref="Current"/> no longer follows the file until the process
    /// restarts.
    /// </summary>
    public event Action<Exception>? WatchFailed;

    /// <summary>
    /// Arms the watcher on <c>&lt;dataRoot&gt;\config</c> and the support-window expiry timer.
    /// A second call on an already-started monitor is a no-op; a call after disposal throws.
    /// Until then <see cref="Current"/> already holds the startup read.
    /// </summary>
    public void Start()
    {
        using var scope = _sync.EnterScope();
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A non-null watcher is the started marker.
        if (_watcher is not null)
        {
            return;
        }

        var configDirectory = Path.Combine(_dataRoot, "config");
        // FileSystemWatcher refuses a directory that does not exist, so the directory is created
        // first.
        Directory.CreateDirectory(configDirectory);

        // The whole config directory is watched; OnFileEvent filters by the settings file's
        // name. CreationTime is included so a file re-created after deletion still yields
        // an event.
        var watcher = new FileSystemWatcher(configDirectory)
        {
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.CreationTime,
            IncludeSubdirectories = false,
        };
        watcher.Changed += OnFileEvent;
        watcher.Created += OnFileEvent;
        watcher.Deleted += OnFileEvent;
        watcher.Renamed += OnFileEvent;
        watcher.Error += OnWatcherError;

        // Set last: a construction failure must leave the monitor un-armed rather than
        // half-started with the handlers above already live.
        watcher.EnableRaisingEvents = true;
        _watcher = watcher;

        // Arm the auto-revert for the startup read.
        ArmExpiryTimer(Current);
    }

    /// <summary>
    /// Re-reads the settings file now, through the same compare-and-notify path as a
    /// watcher event.
    /// </summary>
    internal void Reapply()
    {
        Apply(timerTriggered: false);
    }

    private void OnFileEvent(object sender, FileSystemEventArgs e)
    {
        // Only events for the settings file count, including a rename that moves it away.
        if (!IsSettingsFile(e.Name) && !(e is RenamedEventArgs renamed && IsSettingsFile(renamed.OldName)))
        {
            return;
        }

        using var scope = _sync.EnterScope();
        if (_disposed)
        {
            return;
        }

        if (_debounceTimer is null)
        {
            // One-shot timer. An infinite period means it fires once per arming.
            _debounceTimer = _timeProvider.CreateTimer(
                static state => ((LoggingSettingsMonitor)state!).Apply(timerTriggered: false),
                this,
                DebounceDelay,
                Timeout.InfiniteTimeSpan);
        }
        else
        {
            // Each further event restarts the debounce window, so a burst of writes
            // settles into one apply.
            _debounceTimer.Change(DebounceDelay, Timeout.InfiniteTimeSpan);
        }
    }

    private static bool IsSettingsFile(string? name) =>
        string.Equals(name, "logging-settings.json", StringComparison.OrdinalIgnoreCase);

    private void OnWatcherError(object sender, ErrorEventArgs e)
    {
        Action<Exception>? failed;
        using (_sync.EnterScope())
        {
            if (_disposed)
            {
                return;
            }

            // The delegate is captured under the lock and invoked outside it, as Changed is.
            failed = WatchFailed;
        }

        try
        {
            failed?.Invoke(e.GetException());
        }
        catch
        {
            // A failing WatchFailed subscriber must not fault the watcher's thread.
        }
    }

    private void Apply(bool timerTriggered)
    {
        LoggingSettingsChange? change = null;

        using (var scope = _sync.EnterScope())
        {
            if (_disposed)
            {
                return;
            }

            LoggingSettings read;
            try
            {
                read = LoggingSettings.Read(_dataRoot, _timeProvider.GetUtcNow());
            }
            catch (Exception)
            {
                // Keep the current settings; the next watcher event or re-read settles them.
                return;
            }

            // Only the expiry timer's own re-read of a support window that has run out
            // counts as the auto-revert.
            if (!read.ContentEquals(Current))
            {
                // Example: support expiring at 12:00 and re-read by the expiry timer gives
                // SupportModeExpired. An operator edit to normal, arriving through the debounce,
                // gives ContentChanged.
                var supportExpired = timerTriggered
                    && Current.Mode == LoggingMode.Support
                    && read.Mode == LoggingMode.Normal;

                var reason = supportExpired
                    ? LoggingSettingsChangeReason.SupportModeExpired
                    : LoggingSettingsChangeReason.ContentChanged;

                change = new LoggingSettingsChange(Current, read, reason);
                Current = read;
            }

            // Re-armed on every apply, even without a change. If the timer fired while the window
            // was still open, this waits out the remainder.
            ArmExpiryTimer(Current);
        }

        // Subscribers run outside the lock.
        if (change is not null)
        {
            try
            {
                Changed?.Invoke(change);
            }
            catch
            {
                // A throwing subscriber must not take the timer thread down.
            }
        }
    }

    private void ArmExpiryTimer(LoggingSettings settings)
    {
        if (settings.Mode == LoggingMode.Support && settings.SupportModeExpiresUtc is { } expiresUtc)
        {
            // The 50 ms margin makes the re-read land past the edge. Example: expiry 12:00:00
            // fires at 12:00:00.050.
            var wait = expiresUtc - _timeProvider.GetUtcNow() + TimeSpan.FromMilliseconds(50);
            if (wait < TimeSpan.Zero)
            {
                // The window edge has already passed: revert promptly.
                wait = TimeSpan.Zero;
            }

            if (_expiryTimer is null)
            {
                _expiryTimer = _timeProvider.CreateTimer(
                    static state => ((LoggingSettingsMonitor)state!).Apply(timerTriggered: true),
                    this,
                    wait,
                    Timeout.InfiniteTimeSpan);
            }
            else
            {
                _expiryTimer.Change(wait, Timeout.InfiniteTimeSpan);
            }
        }
        else
        {
            // Outside support mode any pending expiry is disarmed rather than disposed, so it can
            // be re-armed later.
            _expiryTimer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }
    }

    public void Dispose()
    {
        FileSystemWatcher? watcher;
        ITimer? debounceTimer;
        ITimer? expiryTimer;

        using (_sync.EnterScope())
        {
            if (_disposed)
            {
                return;
            }

            // Set under the lock, so any callback that later takes the lock returns without
            // acting. The disposals themselves run after the lock is released.
            _disposed = true;
            watcher = _watcher;
            debounceTimer = _debounceTimer;
            expiryTimer = _expiryTimer;
            _watcher = null;
            _debounceTimer = null;
            _expiryTimer = null;
        }

        watcher?.Dispose();
        debounceTimer?.Dispose();
        expiryTimer?.Dispose();
    }
}
