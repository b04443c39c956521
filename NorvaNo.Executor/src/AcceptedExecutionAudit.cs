namespace NorvaNo.Executor;

/// <summary>
/// The gateway's acknowledged accepted attempt: the deadline its terminal result must meet and the
/// acknowledgement digest the terminal receipt chains to.
/// </summary>
internal sealed record AcceptedExecutionAudit(long TerminalDeadlineUnixMilliseconds, byte[] AcknowledgementDigest);
