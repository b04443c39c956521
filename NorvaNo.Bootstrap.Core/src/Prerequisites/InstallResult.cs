namespace NorvaNo.Bootstrap.Core.Prerequisites;

/// <summary>Outcome of an install or start operation, for UI consumption.</summary>
public sealed record InstallResult
{
    /// <summary>
    /// Required, so every result must state its outcome explicitly.
    /// </summary>
    public required bool Succeeded { get; init; }

    public string? Error { get; init; }
}
