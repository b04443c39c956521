namespace NorvaNo.GatewayServer.Configuration;

/// <summary>The result of checking a workspace folder path before it is added.</summary>
public sealed record WorkspaceRootValidation(WorkspaceRootValidationKind Kind, string? Message);
