using System.Text.Json;

namespace NorvaNo.GatewayServer.Chat;

/// <summary>One tool progress frame of an OpenClaw run (phase start, update or result).</summary>
public sealed record OpenClawToolEvent(
    string? RunId,
    string? Phase,
    string? ToolName,
    string? ToolCallId,
    JsonElement? RawArgs,
    string? Status,
    bool? IsError);
