/*
 * Serves the chat's per-session OpenClaw controls over OpenClawChatConnection: listing models,
 * setting a session's model and reading its tool catalogue, each as one control-plane call whose
 * JSON reply is read with type checks into result records. Setting a model needs the session's
 * OpenClaw key and a live connection; when either is missing the model is stored as a pending
 * override, and TryApplyPendingModelOverrideAsync later repeats the sessions.patch and clears the
 * pending flag once it succeeds. Each method resolves IChatSessionService from a scope of its own.
 */
using System.Text.Json;
using NorvaNo.GatewayServer.OpenClaw.ControlPlane;

namespace NorvaNo.GatewayServer.Chat;

/// <summary>
/// The chat's per-session OpenClaw controls over the chat connection: the model catalogue
/// (<c>models.list</c>), the session's model (<c>sessions.patch</c>, kept pending until the
/// session exists in OpenClaw or the gateway is back) and its tool list (<c>tools.catalog</c>).
/// </summary>
public sealed class OpenClawChatAdminService(
    OpenClawChatConnection connection,
    IServiceScopeFactory scopeFactory,
    ILogger<OpenClawChatAdminService> logger)
{

    /// <summary>
    /// Also returned when the patch fails with an error code, not only when the connection is down.
    /// </summary>
    private const string NotConnectedReason = "OpenClaw is not connected; the model applies once it is.";
    private const string NotStartedReason = "The conversation has not reached OpenClaw yet; the model applies once its first reply has finished, so that reply uses the default model.";

    public async Task<ChatModelsResult> ListModelsAsync(CancellationToken ct)
    {
        var listed = await connection.CallAsync("models.list", new { }, ct).ConfigureAwait(false);
        if (!listed.Success)
        {
            return new ChatModelsResult(false, listed.ErrorMessage, Array.Empty<ChatModelItem>());
        }

        var models = new List<ChatModelItem>();
        if (listed.Value.ValueKind == JsonValueKind.Object && listed.Value.TryGetProperty("models", out var rows) && rows.ValueKind == JsonValueKind.Array)
        {
            foreach (var row in rows.EnumerateArray())
            {
                // Rows without a string id are skipped.
                if (ReadString(row, "id") is not { } id)
                {
                    continue;
                }

                var provider = ReadString(row, "provider") ?? "";
                // The id is qualified with its provider unless it already has a slash: id "m1"
                // with provider "p1" becomes "p1/m1", while "p1/m1" or a row with no provider
                // keeps its id. Default is true or null, never false, and the context window is
                // set only for an integral number that fits a long.
                models.Add(new ChatModelItem(
                    provider.Length > 0 && !id.Contains('/') ? provider + "/" + id : id,
                    ReadString(row, "name"),
                    provider,
                    row.TryGetProperty("default", out var isDefault) && isDefault.ValueKind == JsonValueKind.True ? true : null,
                    true,
                    row.TryGetProperty("contextWindow", out var window) && window.ValueKind == JsonValueKind.Number && window.TryGetInt64(out var tokens) ? tokens : null));
            }
        }

        return new ChatModelsResult(true, null, models);
    }

    /// <summary>
    /// Applies the model to the session's OpenClaw session at once when it can; otherwise stores it
    /// pending (the next turn's end retries). A model OpenClaw refuses is not stored.
    /// </summary>
    public async Task<SetModelResult> SetSessionModelAsync(string sessionId, string? model, CancellationToken ct)
    {
        // A scope of its own: the pending-model retry runs after the request that started it has ended.
        using var scope = scopeFactory.CreateScope();
        var sessions = scope.ServiceProvider.GetRequiredService<IChatSessionService>();
        var key = await sessions.GetOpenClawSessionKeyAsync(sessionId, ct).ConfigureAwait(false);
        // A missing key is checked first, so it picks NotStartedReason even when the connection is
        // also down; the requested model is echoed back as stored pending.
        if (string.IsNullOrWhiteSpace(key) || connection.State != ControlPlaneConnectionState.Connected)
        {
            await sessions.SetModelOverrideAsync(sessionId, model, pendingApply: true, ct).ConfigureAwait(false);
            return new SetModelResult(false, string.IsNullOrWhiteSpace(key) ? NotStartedReason : NotConnectedReason, null, model, null);
        }

        var patched = await PatchModelAsync(key, model, ct).ConfigureAwait(false);
        // A failed call without an error code returns its message and stores nothing; a failure
        // that carries an error code is stored pending and reported with NotConnectedReason.
        if (!patched.Success && patched.ErrorCode is null)
        {
            return new SetModelResult(false, null, null, null, patched.ErrorMessage);
        }

        // On success the model is stored with pending off, and the provider and model come from
        // the reply's entry object, falling back to the requested model.
        await sessions.SetModelOverrideAsync(sessionId, model, pendingApply: !patched.Success, ct).ConfigureAwait(false);
        return patched.Success
            ? new SetModelResult(true, null, ReadResolved(patched.Value, "modelProvider"), ReadResolved(patched.Value, "model") ?? model, null)
            : new SetModelResult(false, NotConnectedReason, null, model, null);
    }

    /// <summary>Applies a pending model override of the session, if it has one and now can.</summary>
    public async Task TryApplyPendingModelOverrideAsync(string sessionId, CancellationToken ct)
    {
        // A scope of its own: the pending-model retry runs after the request that started it has ended.
        using var scope = scopeFactory.CreateScope();
        var sessions = scope.ServiceProvider.GetRequiredService<IChatSessionService>();
        var overrides = await sessions.GetChatOverridesAsync(sessionId, ct).ConfigureAwait(false);
        // Sessions with no overrides or nothing pending return at once; a still-missing key keeps
        // the override pending for the next turn's end.
        if (overrides is not { ModelPendingApply: true })
        {
            return;
        }

        var key = await sessions.GetOpenClawSessionKeyAsync(sessionId, ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        var patched = await PatchModelAsync(key, overrides.Model, ct).ConfigureAwait(false);
        if (patched.Success)
        {
            await sessions.SetModelOverridePendingApplyAsync(sessionId, false, ct).ConfigureAwait(false);
        }
        else
        {
            // A failed retry only logs and leaves the flag set, so the next call tries again.
            logger.LogDebug("Pending model override of session {SessionId} not applied: {Error}", sessionId, patched.ErrorMessage);
        }
    }

    /// <summary>The tools OpenClaw offers the session's agent, grouped as it groups them.</summary>
    public async Task<SessionToolsResult> GetSessionToolsAsync(string sessionId, CancellationToken ct)
    {
        using var scope = scopeFactory.CreateScope();
        var sessions = scope.ServiceProvider.GetRequiredService<IChatSessionService>();
        var key = await sessions.GetOpenClawSessionKeyAsync(sessionId, ct).ConfigureAwait(false);
        // The catalogue is requested even when the session has no key yet, with sessionKey sent as
        // null.
        var catalog = await connection.CallAsync("tools.catalog", new { sessionKey = key }, ct).ConfigureAwait(false);
        if (!catalog.Success || catalog.Value.ValueKind != JsonValueKind.Object)
        {
            // A successful call whose reply is not an object has no error message, so the fixed
            // text is used.
            return new SessionToolsResult(false, catalog.ErrorMessage ?? "OpenClaw sent no tool catalogue.", "openclaw", null,
                Array.Empty<SessionToolsNotice>(), Array.Empty<SessionToolsGroup>());
        }

        var groups = new List<SessionToolsGroup>();
        if (catalog.Value.TryGetProperty("groups", out var rows) && rows.ValueKind == JsonValueKind.Array)
        {
            foreach (var group in rows.EnumerateArray())
            {
                // Tools without a string id are dropped and status defaults to "available"; a
                // group without an id gets "" and its label falls back to the id, then to "".
                var tools = group.TryGetProperty("tools", out var toolRows) && toolRows.ValueKind == JsonValueKind.Array
                    ? toolRows.EnumerateArray().Where(t => ReadString(t, "id") is not null).Select(t => new SessionToolsGroupTool(
                        ReadString(t, "id")!,
                        ReadString(t, "label"),
                        ReadString(t, "description"),
                        ReadString(t, "source"),
                        ReadString(t, "risk"),
                        ReadStrings(t, "defaultProfiles"),
                        null,
                        null,
                        ReadString(t, "status") ?? "available")).ToList()
                    : new List<SessionToolsGroupTool>();
                groups.Add(new SessionToolsGroup(ReadString(group, "id") ?? "", ReadString(group, "label") ?? ReadString(group, "id") ?? "", ReadString(group, "source"), tools));
            }
        }

        return new SessionToolsResult(true, null, "openclaw", null, Array.Empty<SessionToolsNotice>(), groups);
    }

    private Task<ControlPlaneResult<JsonElement>> PatchModelAsync(string key, string? model, CancellationToken ct)
        => connection.CallAsync("sessions.patch", new { key, model }, ct);

    /// <summary>
    /// Reads the named string from the reply's entry object; null when there is no entry.
    /// </summary>
    private static string? ReadResolved(JsonElement payload, string name)
        => payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("entry", out var entry) ? ReadString(entry, name) : null;

    /// <summary>
    /// Keeps only string items and gives null when the member is absent or not an array; callers
    /// pass only tool rows that had a string id, so the element is an object.
    /// </summary>
    private static IReadOnlyList<string>? ReadStrings(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Where(v => v.ValueKind == JsonValueKind.String).Select(v => v.GetString()!).ToList()
            : null;

    private static string? ReadString(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
