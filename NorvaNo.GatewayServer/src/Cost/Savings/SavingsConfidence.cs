namespace NorvaNo.GatewayServer.Cost.Savings;

/// <summary>Whether a saving is measured from usage records or modeled from settings.</summary>
public enum SavingsConfidence
{
    Measured,
    Modeled,
}
