namespace NorvaNo.Bootstrap.Core.Tuning;

/// <summary>
/// Typed view of a catalogued key's <c>hot_reload_value.class</c>: how a written value takes
/// effect. Unknown for a missing or unmapped class.
/// </summary>
public enum HotReloadClass
{
    Unknown,
    Hot,
    Live,
    Restart,
}
