/*
 * Installs the application payload and prepares it to run. ExtractAsync opens the payload
 * (embedded resource first, then a payload.zip beside the wizard), clears the previous gateway
 * wwwroot folder, then unpacks every entry that resolves inside the target. If a manifest is found
 * by the same embedded-then-file lookup, it checks the extracted files against it with
 * PayloadManifest.Verify and fails on any reported problem. Status and progress callbacks report
 * each phase. After extraction, callers can use FindTrayAgentExecutable to locate the tray agent
 * and SetExecutablePermissions to mark the known binaries as executable on Unix-like systems.
 */
using System.Reflection;
using System.IO.Compression;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NorvaNo.Bootstrap.Core.Install;

namespace NorvaNo.SetupWizard.Services;

/// <summary>
/// Extracts the embedded payload ZIP (or a payload.zip next to the wizard)
/// into the install directory and verifies it against the shipped manifest.
/// </summary>
internal static class PayloadExtractor
{
    private const string ResourceName = "NorvaNo.SetupWizard.payload.zip";
    private const string ManifestResourceName = "NorvaNo.SetupWizard.payload.manifest";

    /// <summary>True when the embedded payload archive is present in this build.</summary>
    public static bool HasPayload =>
        Assembly.GetExecutingAssembly().GetManifestResourceInfo(ResourceName) is not null
        || File.Exists(Path.Combine(AppContext.BaseDirectory, "payload.zip"));

    /// <summary>Extract the payload into the target directory and verify it against the signed manifest.</summary>
    public static async Task ExtractAsync(
        string targetDirectory,
        Action<string>? onStatus = null,
        Action<double>? onProgress = null,
        CancellationToken cancellationToken = default,
        ILogger? log = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(targetDirectory);

        // Normalising once lets the containment check below compare absolute paths, so relative or
        // dotted targets behave the same.
        var fullTarget = Path.GetFullPath(targetDirectory);
        log ??= NullLogger.Instance;
        // The embedded resource wins over a file beside the wizard; if neither exists the method
        // throws before touching the disk.
        using var archiveStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName)
            ?? OpenFallbackPayload()
            ?? throw new InvalidOperationException("Payload not found.");

        onStatus?.Invoke("Preparing installation directory...");

        Directory.CreateDirectory(fullTarget);

        // The gateway serves only the shipped asset build from these files. A user
        // may update NorvaNo many times, and with overwrite-only extraction a
        // previously shipped asset would keep serving forever. Clear this one
        // directory first — it is scoped to wwwroot only, so no other install
        // state is affected.
        var staleAssetDir = Path.Combine(fullTarget, "gateway", "wwwroot");
        // A failed delete is only logged and extraction goes on, so files that the new payload
        // does not overwrite may remain in wwwroot.
        if (Directory.Exists(staleAssetDir))
        {
            try { Directory.Delete(staleAssetDir, recursive: true); }
            catch (Exception cleanupException)
            {
                log.LogWarning(
                    cleanupException,
                    "Could not clear the prior gateway wwwroot before extraction");
            }
        }

        onStatus?.Invoke("Extracting files...");

        using var archive = new ZipArchive(archiveStream, ZipArchiveMode.Read);
        var totalEntries = archive.Entries.Count;
        var extracted = 0;
        // The trailing separator stops a sibling such as "/opt/app2" from matching a target of
        // "/opt/app"; it also rejects the target root itself.
        var targetPrefix = Path.TrimEndingDirectorySeparator(fullTarget) + Path.DirectorySeparatorChar;

        log.LogInformation(
            "Extracting payload: {EntryCount} entries into {InstallDirectory}",
            totalEntries, fullTarget);

        try
        {
            foreach (var entry in archive.Entries)
            {
                // Cancellation is checked once per entry, so an entry already being written
                // finishes before the stop takes effect.
                cancellationToken.ThrowIfCancellationRequested();

                // Example: with target "/opt/app", the entry "../etc/x" resolves to "/opt/etc/x",
                // fails the prefix test and is skipped without counting toward progress.
                var destPath = Path.GetFullPath(Path.Combine(fullTarget, entry.FullName));
                if (!destPath.StartsWith(targetPrefix, StringComparison.OrdinalIgnoreCase))
                    continue; // zip-slip guard

                // ZipArchiveEntry.Name is empty for directory entries, whose full name ends in a
                // separator.
                if (string.IsNullOrEmpty(entry.Name))
                {
                    Directory.CreateDirectory(destPath);
                }
                else
                {
                    // Archives need not carry a separate directory entry for every parent, so the
                    // parent is created before each file is written.
                    Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
                    await Task.Run(() => entry.ExtractToFile(destPath, overwrite: true), cancellationToken).ConfigureAwait(false);
                }

                extracted++;
                // Progress is extracted over total entries; skipped entries are left out, so the
                // fraction can stay below 1 until the final report. With zero entries the loop
                // never runs and no division happens.
                onProgress?.Invoke((double)extracted / totalEntries);
            }
        }
        catch (Exception ex)
        {
            // Files written before the failure stay on disk; the exception is rethrown unchanged
            // after the partial count is logged.
            log.LogError(
                ex,
                "Payload extraction stopped after {ExtractedCount} of {EntryCount} entries",
                extracted, totalEntries);
            throw;
        }

        // Integrity gate: the shipped manifest must match the extracted bytes
        // exactly, or the payload was tampered with in transit or on disk.
        var manifest = ReadManifest();
        // With no manifest found, verification is skipped and the install is treated as finished.
        if (manifest is not null)
        {
            onStatus?.Invoke("Verifying installation integrity...");
            var problems = PayloadManifest.Verify(fullTarget, manifest);
            if (problems.Count > 0)
            {
                // Example: seven problems produce the first five joined by "; " followed by " (+2
                // more)".
                var summary = string.Join("; ", problems.Take(5));
                if (problems.Count > 5) summary += $" (+{problems.Count - 5} more)";
                log.LogError(
                    "Payload integrity check failed: {ProblemCount} divergences from the signed manifest",
                    problems.Count);
                throw new InvalidOperationException(
                    "Payload integrity check failed: " + summary);
            }
            log.LogInformation("Payload integrity verified against the signed manifest");
        }

        log.LogInformation("Payload extraction finished: {ExtractedCount} entries", extracted);

        onStatus?.Invoke("Installation complete.");
        // Reports completion explicitly, since skipped entries can leave the last in-loop value
        // short of 1.
        onProgress?.Invoke(1.0);
    }

    /// <summary>
    /// The manifest is looked up separately from the payload, so the two can come from different
    /// sources.
    /// </summary>
    private static string? ReadManifest()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ManifestResourceName)
            ?? OpenFallbackManifest();
        if (stream is null) return null;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private static Stream? OpenFallbackManifest()
    {
        var manifestPath = Path.Combine(AppContext.BaseDirectory, "payload.manifest");
        return File.Exists(manifestPath) ? File.OpenRead(manifestPath) : null;
    }

    /// <summary>Find the tray agent executable after extraction.</summary>
    public static string? FindTrayAgentExecutable(string installDir)
    {
        // Only the file name differs by platform; the same two locations are searched for either
        // name.
        var trayName = OperatingSystem.IsWindows() ? "NorvaNo.exe" : "NorvaNo";

        var directPath = Path.Combine(installDir, trayName);
        if (File.Exists(directPath))
            return directPath;

        // On macOS the agent might be inside a .app bundle
        var appPath = Path.Combine(installDir, "NorvaNo.app", "Contents", "MacOS", trayName);
        // Second location for the .app bundle layout; a null result means neither layout holds the
        // agent.
        if (File.Exists(appPath))
            return appPath;

        return null;
    }

    /// <summary>Build the list of known executable paths to chmod +x.</summary>
    public static IReadOnlyList<string> ExecutableCandidates(string installDir)
    {
        // Both the flat layout and the .app bundle layout are listed together; callers filter by
        // existence, so a missing path is expected rather than an error.
        ArgumentException.ThrowIfNullOrWhiteSpace(installDir);

        return
        [
            // Desktop shell
            Path.Combine(installDir, "NorvaNo"),
            Path.Combine(installDir, "NorvaNo.ControlApp"),
            Path.Combine(installDir, "norvano.sh"),
            // Service binaries
            Path.Combine(installDir, "mcpbridge", "NorvaNo.McpBridge"),
            Path.Combine(installDir, "secretstore", "NorvaNo.SecretStore"),
            Path.Combine(installDir, "mcp-proxy", "NorvaNo.McpProxy"),
            Path.Combine(installDir, "agentmailbridge",
                "NorvaNo.Integrations.AgentMailBridge"),
            Path.Combine(installDir, "executor", "NorvaNo.Executor"),
            Path.Combine(installDir, "gateway", "NorvaNo.GatewayServer"),
            Path.Combine(installDir, "supervisor", "NorvaNo.Supervisor"),
            Path.Combine(installDir, "uninstall", "NorvaNo.Uninstaller"),
            Path.Combine(installDir, "walkthrough", "NorvaNo.Walkthrough"),
            // Bundled .NET runtime
            Path.Combine(installDir, "dotnet", "dotnet"),
            // macOS .app bundle binaries
            Path.Combine(installDir, "NorvaNo.app", "Contents", "MacOS", "NorvaNo"),
            Path.Combine(installDir, "NorvaNo.app", "Contents", "MacOS", "NorvaNo.ControlApp"),
            Path.Combine(installDir, "NorvaNo.app", "Contents", "Resources", "mcpbridge",
                "NorvaNo.McpBridge"),
            Path.Combine(installDir, "NorvaNo.app", "Contents", "Resources", "secretstore",
                "NorvaNo.SecretStore"),
            Path.Combine(installDir, "NorvaNo.app", "Contents", "Resources", "mcp-proxy",
                "NorvaNo.McpProxy"),
            Path.Combine(installDir, "NorvaNo.app", "Contents", "Resources", "agentmailbridge",
                "NorvaNo.Integrations.AgentMailBridge"),
            Path.Combine(installDir, "NorvaNo.app", "Contents", "Resources", "executor",
                "NorvaNo.Executor"),
            Path.Combine(installDir, "NorvaNo.app", "Contents", "Resources", "gateway",
                "NorvaNo.GatewayServer"),
            Path.Combine(installDir, "NorvaNo.app", "Contents", "Resources", "supervisor",
                "NorvaNo.Supervisor"),
            Path.Combine(installDir, "NorvaNo.app", "Contents", "Resources", "uninstall",
                "NorvaNo.Uninstaller"),
            Path.Combine(installDir, "NorvaNo.app", "Contents", "Resources", "walkthrough",
                "NorvaNo.Walkthrough"),
            Path.Combine(installDir, "NorvaNo.app", "Contents", "Resources", "dotnet", "dotnet"),
        ];
    }

    /// <summary>
    /// On non-Windows systems, mark the known executables as 0755.
    /// Other files keep the mode they were extracted with.
    /// </summary>
    public static void SetExecutablePermissions(string installDir)
    {
        // Windows has no Unix mode bits, so nothing is changed there.
        if (OperatingSystem.IsWindows())
            return;

        foreach (var path in ExecutableCandidates(installDir))
        {
            // Candidates from the layout that was not installed simply do not exist and are passed
            // over.
            if (!File.Exists(path))
                continue;

            try
            {
                // The flags combine to 0755: the owner may read, write and execute; group and
                // others may read and execute. The mode is set outright rather than added to the
                // existing bits.
                File.SetUnixFileMode(path,
                    UnixFileMode.OtherExecute | UnixFileMode.OtherRead |
                    UnixFileMode.GroupExecute | UnixFileMode.GroupRead |
                    UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
            }
            catch
            {
                // Non-fatal: chmod failure won't block the wizard.
            }
        }
    }

    /// <summary>
    /// Looks beside the running wizard's base directory, matching the check used by HasPayload.
    /// </summary>
    private static Stream? OpenFallbackPayload()
    {
        var payloadPath = Path.Combine(AppContext.BaseDirectory, "payload.zip");
        return File.Exists(payloadPath) ? File.OpenRead(payloadPath) : null;
    }
}
