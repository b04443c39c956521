namespace NorvaNo.GatewayServer.OpenClaw;

/// <summary>Asks for the openclaw.json schema to be fetched again from the running OpenClaw gateway.</summary>
public interface IOpenClawSchemaRefreshTrigger
{
    /// <summary>Starts a refresh in the background; a refresh already running absorbs the request.</summary>
    void RequestRefresh();
}
