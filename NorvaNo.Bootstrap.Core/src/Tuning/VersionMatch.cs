namespace NorvaNo.Bootstrap.Core.Tuning;

/// <summary>How the running agent version compares with the audited one.</summary>
public enum VersionMatch
{
    Unknown,
    Match,
    Mismatch,
}
