namespace NorvaNo.Bootstrap.Core.Tuning;

/// <summary>Why a write needs confirmation (GateVerdict.Confirm).</summary>
public enum ConfirmCause
{
    None,
    RangeUnparseable,
    ProvenanceUnverifiable,
    ProvenanceDocs,
    ProvenanceUnknown,
}
