using System;
using System.IO;
using System.Linq;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Compact;

namespace NorvaNo.Logging;

/// <summary>
/// <see cref="CompactJsonFormatter"/> that always writes the <c>@t</c> timestamp in UTC.
/// An event whose offset is already zero passes straight through; anything else is
/// rewritten via <c>ToUniversalTime()</c> into an equivalent <c>LogEvent</c> before
/// formatting.
/// </summary>
internal sealed class UtcCompactJsonFormatter : ITextFormatter
{
    private readonly CompactJsonFormatter _inner = new();

    public void Format(LogEvent logEvent, TextWriter output)
    {
        // A zero offset is already UTC, so the event is formatted without being copied.
        if (logEvent.Timestamp.Offset == TimeSpan.Zero)
        {
            _inner.Format(logEvent, output);
            return;
        }

        // Same instant, new offset: 10:00 +02:00 becomes 08:00 +00:00. Properties are rebuilt from
        // their key/value pairs.
        var utcEvent = new LogEvent(
            logEvent.Timestamp.ToUniversalTime(),
            logEvent.Level,
            logEvent.Exception,
            logEvent.MessageTemplate,
            logEvent.Properties.Select(p => new LogEventProperty(p.Key, p.Value)),
            logEvent.TraceId.GetValueOrDefault(),
            logEvent.SpanId.GetValueOrDefault());

        _inner.Format(utcEvent, output);
    }
}
