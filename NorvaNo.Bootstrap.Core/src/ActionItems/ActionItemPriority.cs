/*
 * Urgency of an action item, lowest first; new items default to Normal.
 */
namespace NorvaNo.Bootstrap.Core.ActionItems;

public enum ActionItemPriority
{
    Low,
    Normal,
    High,
}
