using System.Diagnostics;

namespace NorvaNo.Bootstrap.Core.Agents;

/// <summary>
/// Default runner that downloads and executes the official Hermes installer
/// (<c>scripts/install.sh</c> on Unix and <c>scripts/install.ps1</c> on Windows)
/// as an external child process. Captured output is forwarded line by line to the caller and the
/// process is attached to the caller's cancellation token so the entire tree is terminated on
/// cancellation or timeout.
/// </summary>
internal sealed class DefaultHermesInstallerRunner : IHermesInstallerRunner
{
    /// <summary>
    /// The cap counts one extra character per line for its separator, so 64 KiB bounds the joined
    /// text, not the raw data.
    /// </summary>
    private const int MaxCapturedOutputCharacters = 64 * 1024;
    /// <summary>
    /// Only the copy passed to onOutput is cut; the retained output keeps the full line.
    /// </summary>
    private const int MaxStreamedLineCharacters = 4096;
    private const string TruncatedMarker = "[earlier output truncated]\n";

    /// <summary>
    /// Shared across calls so connections are reused; the ten-minute limit applies per request on
    /// top of the caller's token.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private static readonly TimeSpan CancellationCleanupTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Overwrites any existing file at destinationPath; a failed or cancelled copy can leave a
    /// partial file behind.
    /// </summary>
    public async Task<string> DownloadAsync(string url, string destinationPath, Action<string>? onOutput, CancellationToken ct)
    {
        onOutput?.Invoke($"Downloading Hermes installer from {url}...");
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        // Throws on a non-success status before the destination file is created.
        response.EnsureSuccessStatusCode();
        await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var destination = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);
        await source.CopyToAsync(destination, ct).ConfigureAwait(false);
        onOutput?.Invoke("Official Hermes installer downloaded.");
        return destinationPath;
    }

    public async Task<(int ExitCode, string Output)> RunAsync(string fileName, IReadOnlyList<string> arguments, Action<string>? onOutput, CancellationToken ct, IReadOnlyDictionary<string, string>? additionalEnvironment = null, TimeSpan? timeout = null)
    {
        var startInfo = new ProcessStartInfo(fileName)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        if (additionalEnvironment is not null)
        {
            foreach (var kvp in additionalEnvironment)
            {
                startInfo.Environment[kvp.Key] = kvp.Value;
            }
        }

        using var process = new Process { StartInfo = startInfo };
        // Shared by the stdout and stderr handlers, which run on separate threads, so every access
        // goes through this lock.
        var capturedLines = new Queue<string>();
        var capturedCharacters = 0;
        var outputTruncated = false;
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data is null)
            {
                return;
            }
            // Bound the retained output so a chatty installer cannot consume unbounded memory.
            lock (capturedLines)
            {
                capturedLines.Enqueue(e.Data);
                capturedCharacters += e.Data.Length + 1;
                // At least one line is always kept, so a single line longer than the cap is
                // retained whole.
                while (capturedCharacters > MaxCapturedOutputCharacters && capturedLines.Count > 1)
                {
                    capturedCharacters -= capturedLines.Dequeue().Length + 1;
                    outputTruncated = true;
                }
            }
            // Example: a 5000-character line is sent as its first 4096 characters plus the
            // truncation suffix.
            var streamed = e.Data.Length <= MaxStreamedLineCharacters
                ? e.Data
                : e.Data[..MaxStreamedLineCharacters] + "... [line truncated]";
            onOutput?.Invoke(streamed);
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null)
            {
                return;
            }
            lock (capturedLines)
            {
                capturedLines.Enqueue(e.Data);
                capturedCharacters += e.Data.Length + 1;
                while (capturedCharacters > MaxCapturedOutputCharacters && capturedLines.Count > 1)
                {
                    capturedCharacters -= capturedLines.Dequeue().Length + 1;
                    outputTruncated = true;
                }
            }
            var streamed = e.Data.Length <= MaxStreamedLineCharacters
                ? e.Data
                : e.Data[..MaxStreamedLineCharacters] + "... [line truncated]";
            onOutput?.Invoke(streamed);
        };

        // Checked before Start so a token that is already cancelled never launches a child
        // process.
        ct.ThrowIfCancellationRequested();
        if (!process.Start())
        {
            return (-1, "Failed to start the Hermes installer process.");
        }

        // A closed standard input keeps an interactive prompt from blocking until the timeout.
        process.StandardInput.Close();
        // Reading begins only after standard input is closed and must begin before the wait, or a
        // full pipe could stall the child.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // Linked so that either the caller's token or the optional timeout ends the wait; which
        // one fired is told apart below.
        using var boundedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (timeout is TimeSpan deadline)
        {
            boundedCts.CancelAfter(deadline);
        }

        try
        {
            await process.WaitForExitAsync(boundedCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            TryKillProcessTree(process);
            try
            {
                // Bounded so that a tree that ignores the kill cannot hold this method open
                // indefinitely.
                using var cleanup = new CancellationTokenSource(CancellationCleanupTimeout);
                await process.WaitForExitAsync(cleanup.Token).ConfigureAwait(false);
            }
            catch
            {
                // Cleanup could not complete; the process was already terminated as a tree above.
            }

            // Caller cancellation is rethrown; only the timeout path turns into a result.
            if (ct.IsCancellationRequested)
            {
                throw;
            }

            // A timeout reports -1, the same code as a failed start, with the explanation appended
            // to the output.
            const int timeoutExitCode = -1;
            string precedingOutput;
            lock (capturedLines)
            {
                var joined = string.Join(System.Environment.NewLine, capturedLines);
                precedingOutput = outputTruncated ? TruncatedMarker + joined : joined;
            }
            return (timeoutExitCode, precedingOutput + $"\nThe process did not finish within {timeout.Value.TotalSeconds:0} seconds and was terminated.");
        }
        catch
        {
            // Any other failure still kills the tree before propagating, so no orphaned installer
            // is left.
            TryKillProcessTree(process);
            throw;
        }

        // Reached only after a normal exit, so ExitCode is valid here.
        string output;
        lock (capturedLines)
        {
            output = string.Join(System.Environment.NewLine, capturedLines);
        }
        return (process.ExitCode, outputTruncated ? TruncatedMarker + output : output);
    }

    /// <summary>
    /// Terminates the supervised process together with every descendant process. The official
    /// installer may spawn children that must not outlive a cancelled or timed-out installation.
    /// </summary>
    private static void TryKillProcessTree(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch
        {
            // The process already exited or the tree could not be terminated; the caller surfaces
            // the original failure rather than a secondary cleanup error.
        }
    }
}
