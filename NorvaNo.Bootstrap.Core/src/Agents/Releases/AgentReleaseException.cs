namespace NorvaNo.Bootstrap.Core.Agents.Releases;

/// <summary>A release could not be resolved or validated.</summary>
public sealed class AgentReleaseException : Exception
{
    public AgentReleaseException(AgentReleaseFailureKind kind, string agentId, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Kind = kind;
        AgentId = agentId;
    }

    public AgentReleaseFailureKind Kind { get; }

    public string AgentId { get; }
}
