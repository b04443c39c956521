namespace NorvaNo.GatewayServer.Approvals;

/// <summary>The tool call a grant approval resumes once the grant is in place.</summary>
public sealed record ContinuationToolCall(
    string Tool,
    string Action,
    string CorrelationId,
    IReadOnlyDictionary<string, string> Parameters);
