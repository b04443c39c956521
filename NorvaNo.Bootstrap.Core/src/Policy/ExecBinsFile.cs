using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.Policy;

/// <summary>
/// Exec binaries policy file: both keys are arrays —
/// <c>safeBins</c> and <c>interpreterDanger</c>; each defaults to empty.
/// </summary>
internal sealed record ExecBinsFile
{
    /// <summary>
    /// When the key is absent, deserialization keeps this empty default rather than null.
    /// </summary>
    [JsonPropertyName("safeBins")]
    public IReadOnlyList<string> SafeBins { get; init; } = Array.Empty<string>();

    [JsonPropertyName("interpreterDanger")]
    public IReadOnlyList<string> InterpreterDanger { get; init; } = Array.Empty<string>();
}
