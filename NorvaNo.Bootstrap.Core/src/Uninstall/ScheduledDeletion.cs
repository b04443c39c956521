using System.Diagnostics;

namespace NorvaNo.Bootstrap.Core.Uninstall;

/// <summary>
/// Best-effort directory deletion: an inline retry that reports what is left so the caller can
/// offer another attempt, and a detached helper that deletes after the caller's process has
/// exited.
/// </summary>
public static class ScheduledDeletion
{
    /// <summary>
    /// Tries to delete <paramref name="directory"/> up to <paramref name="attempts"/> times,
    /// waiting <paramref name="delay"/> between attempts. Each delete attempt swallows
    /// exceptions — a file still held by another process will surface on the next attempt once
    /// the holder releases it. Returns true if the directory no longer exists; otherwise the
    /// residue listing (capped at 20 entries; a single fallback entry when enumeration also
    /// fails) so the caller can show the user what's left and offer a retry.
    /// </summary>
    public static async Task<(bool ok, IReadOnlyList<string> remaining)> TryDeleteDirectoryWithRetryAsync(
        string directory,
        int attempts,
        TimeSpan delay,
        CancellationToken ct = default)
    {
        // An already-missing directory counts as success without any attempt.
        if (!Directory.Exists(directory))
        {
            return (true, Array.Empty<string>());
        }

        int attempt = 0;
        // With attempts of zero or less no delete is tried and the residue is reported at once.
        // Example: 5 attempts with 500 ms delay wait at most four times, two seconds in all.
        while (attempt < attempts)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                Directory.Delete(directory, recursive: true);
            }
            catch
            {
                // The next iteration retries whatever is still held; surface the residue below.
            }

            if (!Directory.Exists(directory))
            {
                return (true, Array.Empty<string>());
            }

            // No sleep after the final attempt.
            if (attempt < attempts - 1)
            {
                await Task.Delay(delay, ct).ConfigureAwait(false);
            }

            attempt++;
        }

        List<string> remaining;
        try
        {
            // Only the top level is listed, capped at 20 entries to keep the UI message short.
            remaining = Directory.EnumerateFileSystemEntries(directory).Take(20).ToList();
            if (remaining.Count == 0)
            {
                // The tree can be empty yet still exist. Still report something the user can
                // see, otherwise the UI shows an unexplained retry button.
                remaining = new List<string> { directory };
            }
        }
        catch
        {
            // Enumeration failure still reports the directory itself so the caller has something
            // to show.
            remaining = new List<string> { directory };
        }

        return (false, remaining);
    }

    /// <summary>
    /// Spawns a fire-and-forget process that sleeps for a few seconds (giving the caller's
    /// process time to exit and release file handles) and then removes
    /// <paramref name="directory"/>. The caller must not wait on the spawned process.
    /// </summary>
    public static void Schedule(string directory)
    {
        // Both branches wait three seconds before deleting so the caller can exit and release its
        // handles first.
        if (OperatingSystem.IsWindows())
        {
            // The path is handed over through the environment rather than pasted into the
            // command line; Windows paths cannot contain the quote that would end it.
            var windowsPsi = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/c timeout /t 3 /nobreak >nul & rmdir /s /q \"%SCHEDULED_DELETE_TARGET%\"",
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // cmd expands the variable inside the quotes at run time, so spaces or ampersands in
            // the path are not parsed as commands.
            windowsPsi.Environment["SCHEDULED_DELETE_TARGET"] = directory;
            // The returned process is not kept or awaited.
            Process.Start(windowsPsi);
            return;
        }

        // The path is passed as a positional parameter, never as part of the script.
        var psi = new ProcessStartInfo
        {
            FileName = "/bin/bash",
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        psi.ArgumentList.Add("-c");
        psi.ArgumentList.Add("sleep 3 && rm -rf \"$1\"");
        // This word fills $0, so the directory lands in $1 as the script expects.
        psi.ArgumentList.Add("bash");
        psi.ArgumentList.Add(directory);
        Process.Start(psi);
    }
}
