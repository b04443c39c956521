namespace NorvaNo.GatewayServer.LocalModels;

/// <summary>One entry in the local model library.</summary>
public sealed record InstalledModelEntry
{
    /// <summary>Model name.</summary>
    public required string Name { get; init; }

    /// <summary>Size of the model data in bytes.</summary>
    public long SizeBytes { get; init; }

    /// <summary>Timestamp of last modification.</summary>
    public string? ModifiedAt { get; init; }
}
