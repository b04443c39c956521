namespace NorvaNo.Bootstrap.Core.Models;

/// <summary>
/// Outcome of a completed <see cref="ZeroSetupCoordinator"/> run: where the
/// state is, the admin credential recorded in it, and the first workspace the
/// user should land in. Returned by <see cref="ISetupRunner.RunAsync"/> — it is
/// deliberately not drained from the progress stream, because the drain is
/// mid-fire-and-forget when the terminal step arrives.
/// </summary>
public sealed record SetupResult
{
    /// <summary>
    /// The directory the state lives in, as the summary describes it; required, so every result
    /// names one.
    /// </summary>
    public required string DataDirectory { get; init; }

    /// <summary>
    /// The admin key recorded in the state file (or, on an unattended re-run,
    /// the key that was already there). Empty means the state exists but holds
    /// no credential, so sign-in has to go through the existing one.
    /// </summary>
    public required string AdminKey { get; init; }

    /// <summary>
    /// The workspace the user lands in — the one a first run seeds, or the
    /// first one already on disk on a re-run. Empty when neither exists, which
    /// the shell reads as "send the user through the Projects step".
    /// </summary>
    public required string WorkspacePath { get; init; }

    /// <summary>
    /// The port the gateway was started on, and the one both the Building
    /// progress line and the getting-started URL should report. It is read off
    /// the gateway's own /health rather than assumed: the gateway walks up from
    /// a preferred 5100 when that port is taken, and the desktop asks too.
    /// </summary>
    public int GatewayPort { get; init; } = 5100;

    /// <summary>
    /// True when the run also installed and configured OpenClaw (the optional
    /// toggle was on, or <c>OPENCLAW_SETUP_SKIP</c> was not set).
    /// </summary>
    public bool OpenClawConfigured { get; init; }

    /// <summary>
    /// How OpenClawSetup satisfied Node/Git: <c>existing</c> (a suitable local
    /// install was already present) or <c>user_space</c> (setup installed what
    /// was missing without elevation). <c>null</c> when it never ran.
    /// </summary>
    public string? OpenClawInstallMode { get; init; }

    /// <summary>
    /// Has no initializer and is not required, so a result built without it carries null here
    /// despite the non-nullable type.
    /// </summary>
    public string InstallDirectory { get; init; }

    /// <summary>
    /// Defaults to the UTC moment the record is constructed, not when the run actually finished,
    /// unless the caller sets it.
    /// </summary>
    public DateTimeOffset CompletedAt { get; init; } = DateTimeOffset.UtcNow;
}
