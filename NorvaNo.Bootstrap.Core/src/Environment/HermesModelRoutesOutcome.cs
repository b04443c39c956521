namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>Terminal outcome of one tuner apply.</summary>
public enum HermesModelRoutesOutcome
{
    Applied,
    NoChange,
    Reverted,
    ValidationFailed,
    VersionUndetected,
    VersionUnsupported,
    WriteFailed,
}
