namespace NorvaNo.Bootstrap.Core.Prerequisites;

/// <summary>An installer whose child processes need the shared host-or-bundled Git.</summary>
public interface IManagedGitEnvironmentConsumer
{
    void SetManagedGitEnvironment(ManagedGitEnvironment environment);
}
