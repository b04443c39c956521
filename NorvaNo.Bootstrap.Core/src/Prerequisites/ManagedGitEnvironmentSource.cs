namespace NorvaNo.Bootstrap.Core.Prerequisites;

/// <summary>Where the Git that installers get comes from.</summary>
public enum ManagedGitEnvironmentSource
{
    /// <summary>A Git already on this machine's PATH.</summary>
    HostPath,

    /// <summary>The Git NorvaNo ships (dugite-native), unpacked into the data folder.</summary>
    Bundled,
}
