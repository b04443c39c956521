namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>The kind of one structured edit to the Hermes config.yaml.</summary>
public enum HermesEditKind
{
    SetScalar,
    UpsertBlock,
    RemoveKey,
}
