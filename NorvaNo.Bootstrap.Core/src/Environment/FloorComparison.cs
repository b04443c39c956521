namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// How a floor rule compares the live value with its floor. StringLadder is the default (0):
/// rules that set no comparison use the strictness ladder.
/// </summary>
public enum FloorComparison
{
    StringLadder = 0,
    NumericMin,
    NumericMax,
    DurationMax,
}
