using System.Collections.Generic;
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Bootstrap.Core.Integrations;

/// <summary>
/// Closed set of install outcomes; callers switch on the nested record type rather than a status
/// flag.
/// </summary>
public abstract record InstallResult
{
    public sealed record Success(string InstanceId, string ServerName) : InstallResult;
    /// <summary>
    /// Returned when an existing server entry already occupies the slot, carrying that entry so the
    /// caller can show it.
    /// </summary>
    public sealed record Conflict(OpenClawConfigManager.ForeignServerInfo Existing) : InstallResult;
    public sealed record ValidationError(string Field, string Message) : InstallResult;
    /// <summary>
    /// RecoveryHint is optional and defaults to null when no recovery step is known.
    /// </summary>
    public sealed record InstallError(string Message, string? RecoveryHint = null) : InstallResult;

    /// <summary>
    /// One or more of this template's prerequisite CLIs are missing on the user's machine.
    /// </summary>
    public sealed record PrerequisiteUnsatisfied(IReadOnlyList<UnsatisfiedPrerequisite> Missing) : InstallResult;
}
