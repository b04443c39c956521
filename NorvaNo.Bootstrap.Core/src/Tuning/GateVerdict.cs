namespace NorvaNo.Bootstrap.Core.Tuning;

/// <summary>
/// Underlying values follow declaration order, Allow = 0 through Block = 3.
/// </summary>
public enum GateVerdict
{
    Allow,
    AllowWithFlag,
    Confirm,
    Block,
}
