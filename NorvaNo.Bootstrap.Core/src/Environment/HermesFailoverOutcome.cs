namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>Terminal outcome of one tuner apply.</summary>
public enum HermesFailoverOutcome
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
