/*
 * Bundles a data directory and gateway URL into one immutable value with value equality.
 */
namespace NorvaNo.Bootstrap.Core.Integrations;

internal sealed record ProxyBootstrapEnv(string DataDirectory, string GatewayUrl);
