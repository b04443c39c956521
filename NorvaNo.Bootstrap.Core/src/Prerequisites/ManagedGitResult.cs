namespace NorvaNo.Bootstrap.Core.Prerequisites;

/// <summary>Outcome of <see cref="ManagedGitProvisioner.EnsureAsync"/> / <see cref="ManagedGitProvisioner.RepairAsync"/>.</summary>
public sealed record ManagedGitResult(bool Succeeded, ManagedGitEnvironment? Environment, string? Error)
{
    /// <summary>
    /// Ok always carries an environment and no error. Fail carries only the message.
    /// </summary>
    public static ManagedGitResult Ok(ManagedGitEnvironment environment) => new(true, environment, null);

    public static ManagedGitResult Fail(string error) => new(false, null, error);
}
