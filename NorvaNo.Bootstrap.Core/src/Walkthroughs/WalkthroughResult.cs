using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.Walkthroughs;

/// <summary>
/// The record of what happened during a walkthrough, written by the
/// walkthrough helper and read back by <see cref="WalkthroughLauncher" />.
/// It carries the status, every input value captured, and any error.
/// </summary>
public sealed record WalkthroughResult
{
    /// <summary>
    /// Holds status strings such as "unavailable", "timeout" or "cancelled" set by the launcher, or
    /// whatever the helper wrote.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; init; } = "";

    /// <summary>
    /// Captured input values, keyed by input key.
    /// </summary>
    [JsonPropertyName("values")]
    public IReadOnlyDictionary<string, string>? Values { get; init; }

    /// <summary>
    /// Null on a successful or user-cancelled run; set when the launcher or helper reports a
    /// failure.
    /// </summary>
    [JsonPropertyName("error")]
    public string? Error { get; init; }
}
