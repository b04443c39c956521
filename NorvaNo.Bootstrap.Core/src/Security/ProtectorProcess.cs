// NorvaNo SecretStoreService — root-key protector process runner and
// supporting types.
//
// The WindowsCredentialStore / LinuxSecretServiceProtector /
// MacOsKeychainProtector stores hand the SecretStore root key to a
// native OS facility through a CLI boundary — the dotnet runtime has no
// Credential Manager or Secret Service API, and NorvaNo's rules do not
// allow native P/Invoke (Win32 kernel32/advapi32/dpapi and libsecret/Keychain C
// entry points are all out of the governance surface, same as
// RealLifecycleCommandRunner's non-bash rule). The CLI is still Process +
// ProcessStartInfo end to end: no cmd.exe/bash is spawned and no user string is
// interpolated into a shell line — every value crosses as an intact argv slot,
// with the secret carried on stdin where the tool reads it there.
namespace NorvaNo.Bootstrap.Core.Security;

/// <summary>
/// Runs a root-key protector CLI (<c>cmdkey</c>, <c>secret-tool</c>,
/// <c>security</c>) through <see cref="System.Diagnostics.ProcessStartInfo"/> and
/// returns its captured result. NorvaNo's no-shell-interpolation
/// rule: CLI arguments are discrete argv slots, never composed into a shell
/// command line.
/// </summary>
internal static class ProtectorProcess
{
    /// <summary>Executes <paramref name="fileName"/> with intact <paramref name="arguments"/>.</summary>
    // The argv slots are data lanes only: a user name or secret can never
    // become an executable path or extra command text.
    public static Result Run(string fileName, IEnumerable<string> arguments, string? stdin = null, int timeoutMs = 10_000)
    {
        // UseShellExecute false is required for stream redirection and ArgumentList, and keeps
        // every argument as a separate argv slot with no shell parsing.
        var startInfo = new System.Diagnostics.ProcessStartInfo(fileName)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = stdin is not null,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        try
        {
            // Start can return null without throwing; that case is reported as not started.
            using var process = System.Diagnostics.Process.Start(startInfo);
            if (process is null)
            {
                return new Result(false, -1, string.Empty, string.Empty);
            }

            // Stdin is closed right after writing so a tool that reads to end of input does not
            // wait forever.
            if (stdin is not null)
            {
                process.StandardInput.Write(stdin);
                process.StandardInput.Close();
            }

            // Stdout and stderr are drained concurrently so a child filling either pipe cannot
            // block, and the timeout below bounds the whole run.
            var stdOutTask = process.StandardOutput.ReadToEndAsync();
            var stdErrTask = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(timeoutMs))
            {
                try { process.Kill(entireProcessTree: true); } catch { /* best effort */ }
                // A timeout reports Started false, so Describe says the tool could not launch even
                // though it ran.
                return new Result(false, -1, string.Empty, string.Empty);
            }

            var stdOut = stdOutTask.GetAwaiter().GetResult();
            var stdErr = stdErrTask.GetAwaiter().GetResult();
            return new Result(true, process.ExitCode, stdOut, stdErr);
        }
        catch (Exception ex)
        {
            // Launch failures such as a missing executable become a failed Result with the
            // exception message in StdErr instead of propagating.
            return new Result(false, -1, string.Empty, ex.Message);
        }
    }

    /// <summary>Normalizes a CLI-returned secret into root-key buffer bytes (CLI line terminator stripped).</summary>
    public static byte[] ToKeyBytes(string value) =>
        System.Text.Encoding.UTF8.GetBytes(value.Trim());

    internal readonly record struct Result(bool Started, int ExitCode, string StdOut, string StdErr)
    {
        /// <summary>
        /// Success needs both a real start and exit code zero; timeouts and launch failures carry
        /// -1 and Started false.
        /// </summary>
        public bool Success => Started && ExitCode == 0;
    }
}
