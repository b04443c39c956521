namespace NorvaNo.Core;

/// <summary>A restart the tray's Processes section asks for.</summary>
public enum ServiceRestartAction
{
    Gateway,
    Executor,
    McpBridge,
    All,
}
