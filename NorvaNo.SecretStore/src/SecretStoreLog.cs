/*
 * A shared, settable logger that discards messages until one is assigned.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

internal static class SecretStoreLog
{
    public static ILogger Logger { get; set; } = NullLogger.Instance;
}
