/*
 * Where an action originated; an unset value defaults to Unknown.
 */
namespace NorvaNo.Contracts.Origin;

public enum TriggerSource
{
    Unknown,

    Interactive,

    AgentSession,
}
