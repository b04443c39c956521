/*
 * Record pairing an HTTP-style status code with an error message.
 */
namespace NorvaNo.GatewayServer.LocalModels;

public sealed record LocalFastPathValidationError(int StatusCode, string Error);
