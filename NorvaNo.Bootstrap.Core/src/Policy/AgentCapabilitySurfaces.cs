namespace NorvaNo.Bootstrap.Core.Policy;

/// <summary>
/// Shared constants for the honesty disclosures in the product UI: the
/// provider-traffic statement and the tool groups each agent leaves
/// ungoverned, stated once rather than re-encoded in every surface filter.
/// </summary>
public static class AgentCapabilitySurfaces
{
    // Provider Traffic: model calls are not tool calls, so NorvaNo never
    // sees or checks them — the agent reaches its model provider directly.
    public const string ProviderTrafficDetail =
        "The agent talks to its AI model directly. Model calls are not tool calls, so "
        + "NorvaNo never sees or checks them.";

    /// <summary>
    /// OpenClaw tool groups that are not governed: <c>group:web</c>,
    /// <c>browser</c> and <c>group:media</c>.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> OpenClawUngovernedGroups =
        ["group:web", "browser", "group:media"];

    // Hermes toolsets that reach their capability families with no
    // per-operation check (14 entries).
    public static readonly System.Collections.Generic.IReadOnlyList<string> HermesUngovernedToolsets =
    [
        "vision", "tts", "image_gen", "video", "video_gen", "moa",
        "messaging", "delegation", "clarify", "todo", "session_search", "homeassistant",
        "discord_admin", "x_search",
    ];
}
