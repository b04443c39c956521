namespace NorvaNo.Core;

using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

internal static class BootstrappedProcess
{
    public const int MaxBootstrapBytes = 4_096;

    // Uses an anonymous pipe as the child's standard input. No shared memory,
    // named pipe, or side-channel handoff is introduced. The supplied byte
    // array is zeroed before this method returns.
    public static CoreProcessStartOutcome TryStart(
        ProcessStartInfo startInfo,
        byte[] bootstrap,
        out Process? process)
    {
        ArgumentNullException.ThrowIfNull(startInfo);
        ArgumentNullException.ThrowIfNull(bootstrap);
        if (bootstrap.Length is < 1 or > MaxBootstrapBytes)
        {
            // The payload is wiped even when it is rejected, so the zeroing promise holds on every
            // path.
            CryptographicOperations.ZeroMemory(bootstrap);
            throw new ArgumentOutOfRangeException(
                nameof(bootstrap),
                $"Bootstrap payload must be between 1 and {MaxBootstrapBytes} bytes.");
        }

        process = null;
        try
        {
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;

            process = Process.Start(startInfo);

            if (process is null)
            {
                return CoreProcessStartOutcome.ProcessStartFailed;
            }

            // Drain stdout/stderr concurrently with the bootstrap write so the
            // child cannot block on full output pipes while this side blocks
            // writing the bootstrap. The received lines are discarded.
            process.OutputDataReceived += static (_, _) => { };
            process.ErrorDataReceived += static (_, _) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // Closing the write end after the payload lets the child see end of input.
            using (var writer = process.StandardInput)
            {
                writer.BaseStream.Write(bootstrap);
                writer.BaseStream.Flush();
            }

            // The 250 ms wait catches a child that exits right after reading the payload. In that
            // case the caller gets no Process.
            if (process.WaitForExit(250) || process.HasExited)
            {
                process.Dispose();
                process = null;
                return CoreProcessStartOutcome.ExitedDuringBootstrap;
            }

            return CoreProcessStartOutcome.Started;
        }
        catch
        {
            // This is captured before the cleanup below nulls process. Any failure after the child
            // started is reported as ExitedDuringBootstrap.
            bool processWasCreated = process is not null;
            try
            {
                if (process is { HasExited: false })
                {
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit(5_000);
                }
            }
            catch
            {
                // Best effort; the outcome below reports the failure.
            }

            process?.Dispose();
            process = null;
            return processWasCreated
                ? CoreProcessStartOutcome.ExitedDuringBootstrap
                : CoreProcessStartOutcome.ProcessStartFailed;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bootstrap);
        }
    }
}
