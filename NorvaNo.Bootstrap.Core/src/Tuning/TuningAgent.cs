namespace NorvaNo.Bootstrap.Core.Tuning;

/// <summary>The agents whose tuning keys are catalogued.</summary>
public enum TuningAgent
{
    Hermes,
    OpenClaw,
}
