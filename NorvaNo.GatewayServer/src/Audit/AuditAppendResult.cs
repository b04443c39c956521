namespace NorvaNo.GatewayServer.Audit;

/// <summary>The appended event's id, hash, chain position and time.</summary>
public sealed record AuditAppendResult(string EventId, string EventHash, long SequenceNumber, DateTimeOffset Timestamp);
