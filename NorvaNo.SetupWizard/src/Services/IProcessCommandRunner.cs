using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace NorvaNo.SetupWizard.Services;

/// <summary>
/// A shared seam for spawning subprocesses.
/// </summary>
internal interface IProcessCommandRunner
{
    /// <summary>
    /// Runs a short setup command and returns its exit code and output.
    /// </summary>
    Task<(int ExitCode, string Output)> RunAsync(string fileName, IReadOnlyList<string> arguments, Action<string> onOutput, CancellationToken ct);

    /// <summary>
    /// Whether <paramref name="fileName"/> is resolvable on this operating system.
    /// </summary>
    bool CommandExists(string fileName);
}
