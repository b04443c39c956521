namespace NorvaNo.Bootstrap.Core.Tuning;

/// <summary>The result of checking a value against a catalogued range.</summary>
public enum RangeCheck
{
    Ok,
    Violation,
    CannotParse,
}
