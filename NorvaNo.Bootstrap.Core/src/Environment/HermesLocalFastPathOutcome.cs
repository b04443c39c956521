namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>Terminal outcome of one tuner apply.</summary>
public enum HermesLocalFastPathOutcome
{
    Applied,
    NoChange,
    Reverted,
    ValidationFailed,
    VersionUndetected,
    VersionUnsupported,
    WriteFailed,
}
