namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>Terminal outcome of one tuner apply.</summary>
public enum HermesAuxModelOutcome
{
    Applied,
    NoChange,
    Reverted,
    ValidationFailed,
    VersionUndetected,
    VersionUnsupported,
    WriteFailed,
    NotHonestMode,
    NotYamlDocument,
}
