/*
 * Immutable record of where a trigger came from: its source, plus an optional channel and sender.
 */
#nullable enable

namespace NorvaNo.Contracts.Origin
{
    // ── OriginContext ──

    public sealed record OriginContext(
        TriggerSource Source,
        string? Channel,
        string? Sender = null
    )
    {
        /// <summary>
        /// Each static preset is built once, and every access returns that same instance.
        /// </summary>
        public static OriginContext Agent { get; } = new OriginContext(
            TriggerSource.AgentSession, null, null
        );

        public static OriginContext UnknownDefault { get; } = new OriginContext(
            TriggerSource.Unknown, null, null
        );
    }
}
