namespace NorvaNo.Core;

using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

using Microsoft.Win32.SafeHandles;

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
        SafeFileHandle? childRead = null;
        SafeFileHandle? parentWrite = null;
        try
        {
            SafeFileHandle.CreateAnonymousPipe(out childRead, out parentWrite);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = false;
            startInfo.StandardInputHandle = childRead;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;

            process = Process.Start(startInfo);
            // The parent must close its copy of the read end so that the child sees end of input
            // once the write end is closed. The handle is also cleared from startInfo, which still
            // refers to it.
            childRead.Dispose();
            childRead = null;
            startInfo.StandardInputHandle = null;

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

            using (var writer = new FileStream(
                parentWrite,
                FileAccess.Write,
                bufferSize: MaxBootstrapBytes,
                isAsync: false))
            {
                // The FileStream now owns the write end. Nulling it stops the finally block from
                // disposing it a second time.
                parentWrite = null;
                writer.Write(bootstrap);
                writer.Flush();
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
            childRead?.Dispose();
            parentWrite?.Dispose();
            CryptographicOperations.ZeroMemory(bootstrap);
        }
    }
}
