using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace NorvaNo.Bootstrap.Core.Prerequisites;

/// <summary>
/// Detection result for a single host-level software prerequisite.
/// </summary>
public sealed record SoftwareStatus
{
    /// <summary>Human-readable software name, e.g. "Docker", "Node.js".</summary>
    public required string Name { get; init; }

    /// <summary>Whether the software was found on the host.</summary>
    public bool IsInstalled { get; init; }

    /// <summary>Version string, e.g. "0.27.3". Null when not installed.</summary>
    public string? Version { get; init; }

    /// <summary>Path to the binary. Null when not installed.</summary>
    public string? BinaryPath { get; init; }

    /// <summary>Whether the software is currently running. Null when not installed.</summary>
    public bool? IsRunning { get; init; }

    /// <summary>Whether the detected version meets the minimum requirement. Null when not installed.</summary>
    public bool? MeetsMinimumVersion { get; init; }

    /// <summary>Minimum required version string, if any.</summary>
    public string? MinimumVersion { get; init; }

    /// <summary>
    /// Additional structured key-value pairs carried by the detector.
    /// </summary>
    public IReadOnlyDictionary<string, string>? Extras { get; init; }
}
