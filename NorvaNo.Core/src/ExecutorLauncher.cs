using Microsoft.Extensions.Logging;

namespace NorvaNo.Core;

/// <summary>Starts <c>executor/NorvaNo.Executor</c> on the private endpoint named in its bootstrap.</summary>
internal sealed class ExecutorLauncher : CoreServiceLauncher
{
    public ExecutorLauncher(string dataRoot, ILogger? logger)
        : base(dataRoot, "executor", "NorvaNo.Executor", logger)
    {
    }
}
