using NorvaNo.GatewayServer;
using Microsoft.Extensions.DependencyInjection;

namespace NorvaNo.GatewayServer.Chat;

/// <summary>
/// Hermes's native <c>X-Hermes-Session-Key</c> wrapper — the gateway owns the
/// durable mapping (ToolsDesk chat session id → the opaque Hermes key, kept in
/// the gateway database as <c>ChatSession.HermesSessionKey</c>) and treats the
/// key as opaque.
///
/// Named for the HTTP header that carries it, not the old ACP
/// <c>session/load</c> flow: that flow preserved conversation history through
/// a key round-trip, but with the
/// whole-history-replay <c>/v1/runs</c> send path history is never round-tripped
/// through Hermes at all — the key now only serves to keep Hermes's own per-key
/// run queue and streaming-consumer adoption attached to the same logical
/// conversation across turns/reconnects.
///
/// <b>Scope key is decoupled from this</b> (the `scopeKey` is a
/// separate `input.session_id`, decoupled from the binding envelope): Hermes's
/// `AIAgent.session_id` — what memory plugins and tool-side runtime context use
/// for per-session state — comes from <see cref="MemoryScopeKey" />
/// (<c>norvano:{id}</c>), independent of whatever this header key resolves to.
///
/// A session without a persisted key falls back to <c>norvano-{id}</c>; the
/// echoed key (<c>data.session_key</c>) is written back via
/// <see cref="PersistEchoedSessionIdAsync" />.
/// </summary>
public sealed class HermesSessionBinder
{
    private const string ReservedKey = "norvano-default";
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<HermesSessionBinder> _logger;

    public HermesSessionBinder(IServiceScopeFactory scopeFactory, ILogger<HermesSessionBinder> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    /// <summary>
    /// The Hermes <c>X-Hermes-Session-Key</c> to send for a chat session's next turn, resolved from the
    /// persisted <see cref="ChatSession.HermesSessionKey" /> (or the reserved UI-chat key for the
    /// launcher's own chat, which has no per-session row). A missing persisted key falls back to
    /// <c>norvano-{sessionId}</c>.
    /// </summary>
    public async Task<string?> ResolveSessionBindingAsync(string? sessionId, CancellationToken ct)
    {
        // With no session id, every call shares this one reserved key and skips the database.
        if (string.IsNullOrWhiteSpace(sessionId))
            return ReservedKey;

        // The binder is long-lived, so it opens its own scope to reach the scoped
        // IChatSessionService; the service is disposed when this scope ends.
        using var scope = _scopeFactory.CreateScope();
        var sessions = scope.ServiceProvider.GetRequiredService<IChatSessionService>();
        var persisted = await sessions.GetHermesSessionKeyAsync(sessionId, ct).ConfigureAwait(false);
        // A blank persisted key is treated the same as a missing one and falls back to the built
        // key.
        return !string.IsNullOrWhiteSpace(persisted) ? persisted : Construct(sessionId);
    }

    /// <summary>
    /// Persist the echoed <c>data.session_key</c> (Hermes's native per-session
    /// identifier, now carried on every <c>RunStart</c> — <c>aiohttp_server.py</c>
    /// emits it at both the new-key mint site and the parent-key-restore/resume
    /// site) onto the corresponding ToolsDesk chat session.
    /// </summary>
    public async Task PersistEchoedSessionIdAsync(string sessionId, string echoedHermesSessionId, CancellationToken ct)
    {
        // Blank input is ignored, so a blank echo can never overwrite a stored key.
        if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(echoedHermesSessionId))
            return;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var sessions = scope.ServiceProvider.GetRequiredService<IChatSessionService>();
            var existing = await sessions.GetHermesSessionKeyAsync(sessionId, ct).ConfigureAwait(false);
            // The comparison is ordinal because the key is opaque; an identical echo skips the
            // write.
            if (string.Equals(existing, echoedHermesSessionId, StringComparison.Ordinal))
                return;

            // A persisted key exists but doesn't match the echo — should not happen with
            // no transcript fence (a continued row restores its own key, so the echo
            // agrees), but log rather than silently swallow a drift if it ever does.
            if (existing is not null && !string.Equals(existing, echoedHermesSessionId, StringComparison.Ordinal))
            {
                _logger.LogInformation("Hermes echoed a different session id for chat session {SessionId}; rebinding", sessionId);
            }

            // The echoed key always wins, both when none was stored and when it differs from the
            // stored one.
            await sessions.SetHermesSessionKeyAsync(sessionId, echoedHermesSessionId, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Failed to persist the Hermes session binding for {SessionId}", sessionId);
        }
    }

    /// <summary>
    /// Hermes's <c>session_id</c> (carried as <c>input.session_id</c>, decoupled from the
    /// <c>ChatSession.HermesSessionKey</c> envelope) — <c>norvano:{sessionId}</c> for a
    /// real session and <c>norvano:default</c> otherwise, independent of
    /// whatever <see cref="ResolveSessionBindingAsync" /> produces for the opaque
    /// binding/queue key.
    /// </summary>
    public static string MemoryScopeKey(string? sessionId)
        => !string.IsNullOrWhiteSpace(sessionId) ? "norvano:" + sessionId : "norvano:default";

    private static string Construct(string sessionId) => "norvano-" + sessionId;
}
