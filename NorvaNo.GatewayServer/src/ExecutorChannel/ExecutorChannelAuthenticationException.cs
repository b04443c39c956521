namespace NorvaNo.GatewayServer.ExecutorChannel;

/// <summary>The executor's reply did not carry a valid channel MAC for the request it answers.</summary>
public sealed class ExecutorChannelAuthenticationException(string message) : Exception(message);
