namespace NorvaNo.GatewayServer.Chat;

/// <summary>What the chat shows for a failed turn: the cause, what to do, and where.</summary>
public sealed record ChatDiagnosis(
    string Message,
    string Suggestion,
    bool NavigateToSettings,
    string? ProviderApiKeyUrl,
    string? ProviderBillingUrl,
    string? Detail);
