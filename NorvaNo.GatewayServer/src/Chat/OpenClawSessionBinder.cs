using System.Text.Json;
using NorvaNo.GatewayServer.OpenClaw.ControlPlane;

namespace NorvaNo.GatewayServer.Chat;

/// <summary>
/// Resolves which OpenClaw session a single NorvaNo conversation rides on.
/// Steps: look up the key already stored for the conversation. If there is none,
/// ask the gateway to resolve the candidate key and persist what it returns. If
/// the gateway returns nothing, fall back to a constructed key for the
/// <c>main</c> agent.
/// </summary>
public sealed class OpenClawSessionBinder
{
    private const string OpenClawAgentId = "main";

    private readonly OpenClawChatConnection _connection;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<OpenClawSessionBinder> _logger;

    public OpenClawSessionBinder(
        OpenClawChatConnection connection,
        IServiceScopeFactory scopeFactory,
        ILogger<OpenClawSessionBinder> logger)
    {
        _connection = connection;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    /// <summary>Returns the stored OpenClaw session key for the conversation. Otherwise it returns the
    /// key the gateway resolves and persists, or a constructed <c>agent:main:</c> key.</summary>
    public async Task<string?> ResolveSessionBindingAsync(string? sessionId, CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(sessionId))
        {
            // The session service is resolved from a short-lived scope, so this binder never holds
            // a scoped service beyond one call.
            using var scope = _scopeFactory.CreateScope();
            var sessions = scope.ServiceProvider.GetRequiredService<IChatSessionService>();
            var existingKey = await sessions.GetOpenClawSessionKeyAsync(sessionId, ct)
                .ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(existingKey))
            {
                return existingKey;
            }
        }

        // Reached when there is no conversation id or no stored key. A null or blank id still
        // resolves "norvano:default" but is never persisted.
        var persistedKey = await RebindToCanonicalAsync(sessionId, ct).ConfigureAwait(false);
        if (persistedKey is not null)
        {
            return persistedKey;
        }

        // Fallback when the gateway returns no key. For id "abc" this yields
        // "agent:main:norvano:abc", and it is not stored, so the next call asks the gateway again.
        return "agent:" + OpenClawAgentId + ":" + Candidate(sessionId);
    }

    /// <summary>The session key a turn rides on; Success is false when none could be had.</summary>
    public async Task<(bool Success, string? SessionKey)> TryBindAsync(string? sessionId, CancellationToken ct)
    {
        var key = await ResolveSessionBindingAsync(sessionId, ct).ConfigureAwait(false);
        return (!string.IsNullOrWhiteSpace(key), key);
    }

    /// <summary>Resolves the conversation's candidate key through the gateway. When the gateway
    /// returns a key, it is persisted for the conversation and returned. Otherwise the result is
    /// <c>null</c>.</summary>
    public async Task<string?> RebindToCanonicalAsync(string? sessionId, CancellationToken ct)
    {
        var resolved = await TryResolveViaGatewayAsync(Candidate(sessionId), ct)
            .ConfigureAwait(false);
        if (resolved is null)
        {
            return null;
        }

        // A key resolved for a blank id belongs to the shared "norvano:default" candidate, so it
        // is only returned and never saved against a conversation.
        if (!string.IsNullOrWhiteSpace(sessionId))
        {
            using var scope = _scopeFactory.CreateScope();
            var sessions = scope.ServiceProvider.GetRequiredService<IChatSessionService>();
            await sessions.SetOpenClawSessionKeyAsync(sessionId, resolved, ct).ConfigureAwait(false);
        }

        return resolved;
    }

    private static string Candidate(string? sessionId)
    {
        // A blank id maps to "default", so every conversation without an id shares one candidate
        // key.
        return "norvano:" + (string.IsNullOrWhiteSpace(sessionId) ? "default" : sessionId);
    }

    private async Task<string?> TryResolveViaGatewayAsync(string candidate, CancellationToken ct)
    {
        var resolved = await _connection.CallAsync(
            "sessions.resolve",
            new { key = candidate },
            ct)
            .ConfigureAwait(false);
        // A successful call whose payload carries no usable key is handled like a failed call.
        if (resolved.Success && TryReadSessionKey(resolved.Value, out var sessionKey))
        {
            return sessionKey;
        }

        _logger.LogDebug(
            "sessions.resolve did not canonicalize '{Candidate}' ({Error}); constructing the canonical key.",
            candidate,
            resolved.ErrorMessage);
        return null;
    }

    private static bool TryReadSessionKey(JsonElement payload, out string sessionKey)
    {
        sessionKey = string.Empty;
        // Arrays, strings and null payloads cannot carry a key.
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        // Names are tried in this order and the first non-empty string wins. Empty or non-string
        // values fall through to the next name and then to session.key.
        foreach (var propertyName in new[] { "key", "sessionKey", "canonicalKey" })
        {
            if (payload.TryGetProperty(propertyName, out var candidate)
                && candidate.ValueKind == JsonValueKind.String)
            {
                var value = candidate.GetString();
                if (!string.IsNullOrEmpty(value))
                {
                    sessionKey = value;
                    return true;
                }
            }
        }

        if (payload.TryGetProperty("session", out var session)
            && session.ValueKind == JsonValueKind.Object
            && session.TryGetProperty("key", out var nestedKey)
            && nestedKey.ValueKind == JsonValueKind.String)
        {
            var nested = nestedKey.GetString();
            if (!string.IsNullOrEmpty(nested))
            {
                sessionKey = nested;
                return true;
            }
        }

        return false;
    }
}
