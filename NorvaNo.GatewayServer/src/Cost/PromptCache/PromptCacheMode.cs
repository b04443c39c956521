namespace NorvaNo.GatewayServer.Cost.PromptCache;

/// <summary>How prompt-cache retention is decided: not at all, reported only, applied, or set by hand.</summary>
public enum PromptCacheMode
{
    Off,
    ReportOnly,
    Enforce,
    Manual,
}
