namespace NorvaNo.Core;

/// <summary>
/// Pure orchestration of the end-product graceful shutdown: show the popup,
/// run the backend teardown (posting live progress through a supplied
/// callback), then invoke the real process shutdown — exactly once no
/// matter how many close paths fire. All I/O is injected, so the
/// sequencing and the run-once guarantee are unit-testable without
/// WebView2, subprocesses, or Environment.Exit.
/// </summary>
public sealed class GracefulShutdownSequencer
{
    private readonly Action _showPopup;
    private readonly Func<Action<string>, Task> _runTeardown;
    private readonly Action _shutdown;
    private int _started;

    /// <summary>
    /// <param name="showPopup">Show the standalone shutdown status window (non-blocking).</param>
    /// <param name="runTeardown">
    /// The backend teardown; receives a progress callback it must use to
    /// report human-readable steps ("Stopping background services…").
    /// </param>
    /// <param name="shutdown">The real "we are exiting" action (close the window / end Program.Main).</param>
    /// </summary>
    public GracefulShutdownSequencer(
        Action showPopup,
        Func<Action<string>, Task> runTeardown,
        Action shutdown)
    {
        _showPopup = showPopup ?? throw new ArgumentNullException(nameof(showPopup));
        _runTeardown = runTeardown ?? throw new ArgumentNullException(nameof(runTeardown));
        _shutdown = shutdown ?? throw new ArgumentNullException(nameof(shutdown));
    }

    /// <summary>True once a shutdown sequence has been accepted.</summary>
    public bool HasStarted => Volatile.Read(ref _started) == 1;

    /// <summary>
    /// Runs the sequence. <paramref name="onStatus"/> receives each step
    /// label (used to update the popup). A second call while the sequence
    /// is in flight (or after it completed) is a no-op.
    /// </summary>
    public async Task ExecuteAsync(Action<string> onStatus)
    {
        // The compare-exchange flips 0 to 1 atomically, so when several close paths race only the
        // first caller proceeds; the flag is never reset, so a sequencer runs at most once.
        if (Interlocked.CompareExchange(ref _started, 1, 0) != 0)
            return;

        // The popup is shown before teardown starts so the user sees status while progress labels
        // arrive through onStatus.
        _showPopup();
        // If teardown throws, _shutdown still runs before the exception propagates; _started
        // stays 1, so a later call will not retry.
        try
        {
            await _runTeardown(onStatus).ConfigureAwait(false);
        }
        finally
        {
            // Shutdown runs only after teardown's task completes, so the process never exits
            // mid-cleanup.
            _shutdown();
        }
    }
}
