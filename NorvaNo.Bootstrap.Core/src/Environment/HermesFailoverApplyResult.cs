using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using NorvaNo.Bootstrap.Core.Security;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Result of applying (or dry-running) a <see cref="HermesFailoverProfile"/>.
/// <see cref="SnapshotId"/> and <see cref="OwnedKeys"/> describe what NorvaNo now owns.
/// </summary>
public sealed record HermesFailoverApplyResult
{
    /// <summary>Terminal outcome.</summary>
    public required HermesFailoverOutcome Outcome { get; init; }

    /// <summary>Operator-facing message.</summary>
    public string? Message { get; init; }

    /// <summary>Snapshot id when a config write was committed; otherwise <c>null</c>.</summary>
    public string? SnapshotId { get; init; }

    /// <summary>Detected Hermes version when the version gate ran a check.</summary>
    public string? DetectedVersion { get; init; }

    /// <summary>True when a restart-tier key was written, so the operator must restart Hermes.</summary>
    public bool RestartRequired { get; init; }

    /// <summary>Post-apply verify warnings.</summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    /// <summary>Schema-fuzz revalidation findings.</summary>
    public IReadOnlyList<string> ValidationErrors { get; init; } = Array.Empty<string>();

    /// <summary>Scalar keys NorvaNo owns after this run.</summary>
    public IReadOnlyList<HermesFailoverOwnedKey> OwnedKeys { get; init; } = Array.Empty<HermesFailoverOwnedKey>();

    /// <summary>True for the clean success outcomes.</summary>
    public bool Succeeded => Outcome is HermesFailoverOutcome.Applied or HermesFailoverOutcome.NoChange;
}
