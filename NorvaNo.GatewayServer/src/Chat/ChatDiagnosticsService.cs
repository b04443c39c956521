using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.GatewayServer.Chat;

/// <summary>
/// Turns an agent's raw failure text into a <see cref="ChatDiagnosis"/> by its
/// <see cref="DiagnosisCategory"/>; the raw text stays available as Detail.
/// </summary>
public sealed class ChatDiagnosticsService
{
    /// <summary>
    /// Detail keeps the raw text unless it is null or blank. ProviderBillingUrl is never set here.
    /// </summary>
    public ChatDiagnosis Diagnose(string? rawError)
    {
        var category = Categorize(rawError);
        // A provider link is looked up only for key and billing problems. It comes from the first
        // catalogue provider whose name appears in the text, ignoring case.
        var apiKeyUrl = category is DiagnosisCategory.MissingApiKey or DiagnosisCategory.InvalidApiKey or DiagnosisCategory.BillingIssue
            ? FindProvider(rawError)?.ApiKeyUrl
            : null;
        var (message, suggestion) = category switch
        {
            DiagnosisCategory.NoModelConfigured => ("No model is configured for the agent.", "Pick a model in Settings."),
            DiagnosisCategory.MissingApiKey => ("The model provider has no API key.", "Add the provider's API key in Settings."),
            DiagnosisCategory.InvalidApiKey => ("The model provider refused the API key.", "Check the provider's API key in Settings."),
            DiagnosisCategory.BillingIssue => ("The model provider refused the request for billing reasons.", "Check the provider account's credit or plan."),
            DiagnosisCategory.RateLimited => ("The model provider is rate limiting requests.", "Wait a moment and send the message again."),
            DiagnosisCategory.ProviderCooldown => ("The model provider is cooling down after errors.", "Wait a minute or pick another model."),
            _ when string.IsNullOrWhiteSpace(rawError) => ("The agent finished without a reply.", "Send the message again, or check the agent's model in Settings."),
            _ => ("The agent could not answer: " + rawError!.Trim(), "Check the agent's status page."),
        };

        // NavigateToSettings is false only for Unknown, RateLimited and ProviderCooldown, which
        // are cleared by waiting rather than by changing settings.
        return new ChatDiagnosis(
            message,
            suggestion,
            category is not DiagnosisCategory.Unknown and not DiagnosisCategory.RateLimited and not DiagnosisCategory.ProviderCooldown,
            apiKeyUrl,
            null,
            string.IsNullOrWhiteSpace(rawError) ? null : rawError);
    }

    private static DiagnosisCategory Categorize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return DiagnosisCategory.Unknown;
        }

        bool Has(string text) => raw.Contains(text, StringComparison.OrdinalIgnoreCase);
        // The first match wins, so order matters. For example, "401 rate limit" is InvalidApiKey.
        // "cooldown" is tested before the rate-limit terms, so a cooldown message that mentions
        // 429 counts as ProviderCooldown. Matches are plain substrings, so "401" also matches
        // inside a longer number.
        if (Has("no model") || Has("model not configured")) return DiagnosisCategory.NoModelConfigured;
        if (Has("no api key") || Has("missing api key") || Has("api key not set")) return DiagnosisCategory.MissingApiKey;
        if (Has("invalid api key") || Has("invalid x-api-key") || Has("401") || Has("unauthorized")) return DiagnosisCategory.InvalidApiKey;
        if (Has("billing") || Has("credit balance") || Has("insufficient_quota") || Has("402")) return DiagnosisCategory.BillingIssue;
        if (Has("cooldown")) return DiagnosisCategory.ProviderCooldown;
        if (Has("rate limit") || Has("429") || Has("too many requests")) return DiagnosisCategory.RateLimited;
        return DiagnosisCategory.Unknown;
    }

    private static KnownProviderEntry? FindProvider(string? raw)
        => string.IsNullOrWhiteSpace(raw)
            ? null
            : ModelCatalog.GetProviders().FirstOrDefault(p => raw.Contains(p.Provider, StringComparison.OrdinalIgnoreCase));
}
