using System.IO;
using Microsoft.Extensions.Logging;

namespace NorvaNo.Logging;

/// <summary>
/// Settings for the stderr line sink: the line prefix, the level floor and the writer.
/// </summary>
public sealed record StderrLineSinkOptions
{
    /// <summary>
    /// Required, so every initializer must set it; there is no default.
    /// </summary>
    public required string LinePrefix { get; init; }

    public LogLevel Floor { get; init; } = LogLevel.Warning;

    public TextWriter? Writer { get; init; }
}
