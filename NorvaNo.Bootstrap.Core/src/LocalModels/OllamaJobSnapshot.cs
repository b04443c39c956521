namespace NorvaNo.Bootstrap.Core.LocalModels;

/// <summary>
/// The state of the current or last local-models job (install or pull), as clients poll it.
/// <see cref="Percent"/> is -1 while the running phase has no percentage.
/// </summary>
public sealed record OllamaJobSnapshot(
    string Id,
    string Kind,
    string Target,
    string State,
    string? Phase,
    int Percent,
    string? Message,
    string? Error,
    DateTimeOffset StartedAt,
    DateTimeOffset? FinishedAt)
{
    public const string Running = "running";
    public const string Succeeded = "succeeded";
    public const string Failed = "failed";
}
