namespace NorvaNo.GatewayServer.Chat;

/// <summary>What recording a turn's usage did.</summary>
public enum SetMessageUsageOutcome
{
    Ok,
    NotFound,
    NotAssistant,
}
