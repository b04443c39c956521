/*
 * Sources that start a request; an unset value reads as Unknown, the zero member.
 */
namespace NorvaNo.Contracts.Origin;

public enum TriggerSource { Unknown, Interactive, AgentSession, Chat }
