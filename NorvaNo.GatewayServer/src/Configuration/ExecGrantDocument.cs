/*
 * Holds the grant list; a missing grants key deserializes to an empty list.
 */
namespace NorvaNo.GatewayServer.Configuration;

/// <summary>On-disk shape of exec-grants.json.</summary>
public sealed record ExecGrantDocument
{
    public IReadOnlyList<ExecGrantEntry> Grants { get; init; } = Array.Empty<ExecGrantEntry>();
}
