namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>What live value makes a drift-watch rule report drift.</summary>
public enum DriftWatchTrigger
{
    BooleanTrue,
    BooleanFalse,
    ChannelBooleanTrue,
    ChannelStringEquals,
    NonEmptyArray,
}
