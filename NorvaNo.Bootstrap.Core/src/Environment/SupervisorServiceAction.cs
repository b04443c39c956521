namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>What a request does to the supervisor's OS background-service registration.</summary>
public enum SupervisorServiceAction
{
    Register,
    Unregister,
    Stop,
    Start,
}
