/*
 * Carries whether Hermes' API server is enabled and its port.
 */
namespace NorvaNo.Bootstrap.Core.Agents;

using NorvaNo.Bootstrap.Core;

public readonly record struct HermesApiServerEndpoint(bool Enabled, int Port);
