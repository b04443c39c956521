using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using NorvaNo.Bootstrap.Core.ContainerEngine;

namespace NorvaNo.Bootstrap.Core.Prerequisites;

/// <summary>
/// Aggregated prerequisite report combining all software detector results.
/// </summary>
public sealed record PrerequisiteReport
{
    /// <summary>
    /// Docker, Node, DotNet and Git are required and must be set at construction; Python and Uv may
    /// stay null, so readers must null-check them before use.
    /// </summary>
    public required SoftwareStatus Docker { get; init; }
    public required SoftwareStatus Node { get; init; }
    public required SoftwareStatus DotNet { get; init; }
    public required SoftwareStatus Git { get; init; }
    /// <summary>
    /// Null here means the check was not included in this report.
    /// </summary>
    public SoftwareStatus? Python { get; init; }
    public SoftwareStatus? Uv { get; init; }

    /// <summary>Remediation actions generated from the detection results.</summary>
    public IReadOnlyList<PrerequisiteAction> Actions { get; init; } = System.Array.Empty<PrerequisiteAction>();

    /// <summary>True if any action has severity "blocking".</summary>
    public bool HasBlockingIssues => Actions.Any(a => a.Severity == "blocking");

    /// <summary>True if no remediation actions were generated.</summary>
    public bool AllMet => Actions.Count == 0;
}
