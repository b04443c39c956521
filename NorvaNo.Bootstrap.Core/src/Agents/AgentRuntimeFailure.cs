namespace NorvaNo.Bootstrap.Core.Agents;

/// <summary>
/// Tells a broken agent runtime (the command exists but its interpreter, modules or launcher
/// are damaged) from an ordinary failure, by the messages such a runtime prints.
/// </summary>
public static class AgentRuntimeFailure
{
    private static readonly string[] BrokenRuntimeMarkers =
    [
        "ModuleNotFoundError",
        "No module named",
        "ImportError",
        "bad interpreter",
        "Cannot find module",
        "ERR_MODULE_NOT_FOUND",
        "Traceback (most recent call last)",
    ];

    public static bool IsBrokenRuntime(string? output)
        => !string.IsNullOrEmpty(output)
           && BrokenRuntimeMarkers.Any(marker => output.Contains(marker, StringComparison.OrdinalIgnoreCase));
}
