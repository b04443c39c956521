namespace NorvaNo.GatewayServer.Cost.Hygiene;

public static class HygieneDecider
{
    /// <summary>True for Anthropic's own provider id ("anthropic").</summary>
    public static bool IsAnthropic(string? provider) => string.Equals(provider, "anthropic", StringComparison.OrdinalIgnoreCase);
}
