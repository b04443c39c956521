namespace NorvaNo.GatewayServer.LocalModels;

/// <summary>A completed Local Fast Path: the provider and model a turn routes to.</summary>
public sealed record LocalFastPathActivation
{
    public required string ProviderId { get; init; }

    public required string ModelId { get; init; }

    public required string FullModelId { get; init; }

    public required string Path { get; init; }
}
