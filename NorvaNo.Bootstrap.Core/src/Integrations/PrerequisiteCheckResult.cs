namespace NorvaNo.Bootstrap.Core.Integrations;

public sealed record PrerequisiteCheckResult(IReadOnlyList<UnsatisfiedPrerequisite> Unsatisfied)
{
    public bool IsSatisfied => Unsatisfied.Count == 0;
}
