using System;
using System.Globalization;
using System.IO;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;

namespace NorvaNo.Logging;

/// <summary>
/// Writes each event as one line, prefixed with the line prefix and a short level name,
/// rendered with the <c>{Message:lj}</c> message-template formatter. An exception is not
/// written as a multi-line block; only its type name is appended to the line.
/// </summary>
internal sealed class StderrLineSink : ILogEventSink
{
    private static readonly MessageTemplateTextFormatter MessageFormatter =
        new("{Message:lj}", CultureInfo.InvariantCulture);

    private readonly object _sync = new();
    private TextWriter _writer;
    private string _linePrefix;

    public StderrLineSink(TextWriter writer, string linePrefix)
    {
        _writer = writer;
        _linePrefix = linePrefix;
    }

    public void Emit(LogEvent logEvent)
    {
        // The discard arm maps any value outside the six defined levels to "info".
        var level = logEvent.Level switch
        {
            LogEventLevel.Verbose => "trace",
            LogEventLevel.Debug => "debug",
            LogEventLevel.Information => "info",
            LogEventLevel.Warning => "warn",
            LogEventLevel.Error => "error",
            LogEventLevel.Fatal => "fatal",
            _ => "info",
        };

        // The shared static formatter writes into a fresh per-event buffer outside the lock, so
        // the locked section holds only one write and flush.
        var writer = new StringWriter();
        MessageFormatter.Format(logEvent, writer);
        var content = writer.ToString();

        // The exception type is appended on the line the message lands on; absent when
        // there is no exception.
        var error = logEvent.Exception;
        var line = error is null
            ? $"{_linePrefix} {level}: {content}"
            : $"{_linePrefix} {level}: {content} ({error.GetType().Name})";

        // The lock keeps lines from concurrent Emit calls from interleaving on the shared writer.
        // The flush after each line makes it visible at once.
        lock (_sync)
        {
            _writer.WriteLine(line);
            _writer.Flush();
        }
    }
}
