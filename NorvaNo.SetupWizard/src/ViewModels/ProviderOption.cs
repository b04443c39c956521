/*
 * Pairs a display name with optional agent-provider info or a local descriptor; a missing Info
 * marks the option custom, and ToString returns the name.
 */
using NorvaNo.Bootstrap.Core.Agents;
using NorvaNo.Bootstrap.Core.LocalModels;

namespace NorvaNo.SetupWizard.ViewModels;

public sealed class ProviderOption
{
    public required string DisplayName { get; init; }
    public AgentProviderInfo? Info { get; init; }
    public LocalProviderDescriptor? Local { get; init; }
    public bool IsCustom => Info is null;
    public bool IsLocal => Local is not null;

    public override string ToString() => DisplayName;
}
