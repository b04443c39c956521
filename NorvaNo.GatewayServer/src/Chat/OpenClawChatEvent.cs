using System.Text.Json;

namespace NorvaNo.GatewayServer.Chat;

/// <summary>
/// One OpenClaw <c>chat</c> event frame: State is delta, final, aborted or error; Message is the
/// assistant message so far (Undefined when absent); DeltaText the new text of a delta, which
/// replaces the text so far when Replace is true.
/// </summary>
public sealed record OpenClawChatEvent(
    string? RunId,
    string? State,
    JsonElement Message,
    string? DeltaText,
    bool? Replace,
    string? ErrorMessage);
