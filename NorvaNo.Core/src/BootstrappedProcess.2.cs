/*
 * Launches a child process and passes it a small payload through an anonymous pipe that serves as
 * the child's standard input, then reports the result as a typed outcome. The child receives the
 * pipe's read end, while the parent writes the payload through the write end and closes it.
 * Standard output and error are redirected and drained by handlers that discard the data. If the
 * child exits within 250 ms of receiving the payload, the start counts as failed. The payload
 * buffer is zeroed when it is rejected by the size check and again in the finally block.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace NorvaNo.Core;

internal static class BootstrappedProcess
{
    /// <summary>
    /// Upper size limit for the payload, 4096 bytes, which is also the FileStream buffer size, so a
    /// valid payload fits in one buffer.
    /// </summary>
    public const int MaxBootstrapBytes = 4 * 1024;

    public static CoreProcessStartOutcome TryStart(
        ProcessStartInfo startInfo,
        byte[] bootstrap,
        out Process? process)
    {
        ArgumentNullException.ThrowIfNull(startInfo);
        ArgumentNullException.ThrowIfNull(bootstrap);
        if (bootstrap.Length is <= 0 or > MaxBootstrapBytes)
        {
            // This throw happens before the try block, so the finally block that zeroes the buffer
            // does not run, and the buffer is zeroed here instead.
            CryptographicOperations.ZeroMemory(bootstrap);
            throw new ArgumentOutOfRangeException(nameof(bootstrap), $"Bootstrap payload must be between 1 and {MaxBootstrapBytes} bytes.");
        }

        process = null;
        SafeFileHandle? readHandle = null;
        SafeFileHandle? writeHandle = null;

        try
        {
            SafeFileHandle.CreateAnonymousPipe(out readHandle, out writeHandle);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = false;
            // The child inherits this read end as its stdin, so it reads the payload from there.
            startInfo.StandardInputHandle = readHandle;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;

            process = Process.Start(startInfo);
            // The child now holds its own copy of the read end, so the parent releases its copy,
            // and setting it to null keeps the finally block from disposing it again.
            readHandle.Dispose();
            readHandle = null;
            // Prevents startInfo from keeping a reference to a handle that is now disposed.
            startInfo.StandardInputHandle = null;
            if (process is null)
            {
                return CoreProcessStartOutcome.ProcessStartFailed;
            }

            // Empty handlers keep reading the redirected output so the child does not block when
            // the output pipes fill up.
            process.OutputDataReceived += static (_, _) => { };
            process.ErrorDataReceived += static (_, _) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            using (var stream = new FileStream(
                       writeHandle,
                       FileAccess.Write,
                       MaxBootstrapBytes,
                       isAsync: false))
            {
                // The stream now owns the write handle and disposes it. Setting the field to null
                // prevents a second dispose in finally, and closing the stream ends the child's
                // input after the payload.
                writeHandle = null;
                stream.Write(bootstrap);
                stream.Flush();
            }

            // A child that has already exited 250 ms after the write is reported as
            // ExitedDuringBootstrap, not as started.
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
            // If the process started before the failure, such as a failed write, the outcome is
            // BootstrapWriteFailed. If Process.Start itself threw, the outcome is
            // ProcessStartFailed.
            var startedProcess = process is not null;
            try
            {
                if (process is { HasExited: false })
                {
                    // Ends the child and its descendants so that no partly bootstrapped process
                    // keeps running.
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit(5_000);
                }
            }
            catch
            {
                // Preserve the typed outcome; containment cleanup is best-effort here.
            }
            process?.Dispose();
            process = null;
            return startedProcess
                ? CoreProcessStartOutcome.BootstrapWriteFailed
                : CoreProcessStartOutcome.ProcessStartFailed;
        }
        finally
        {
            readHandle?.Dispose();
            writeHandle?.Dispose();
            // Runs on every path inside the try block, so the caller's payload buffer is always
            // cleared once this method returns.
            CryptographicOperations.ZeroMemory(bootstrap);
        }
    }
}
