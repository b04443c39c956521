namespace NorvaNo.Bootstrap.Core.Agents;

/// <summary>Where the Hermes API server listens, read from Hermes's .env.</summary>
public interface IHermesApiServerEndpointResolver
{
    HermesApiServerEndpoint Resolve();
}
