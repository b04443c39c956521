namespace NorvaNo.GatewayServer.Support;

using NorvaNo.GatewayServer.Audit;
using NorvaNo.Logging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Linq;

/// <summary>
/// Assembles the ZIP support bundle: every diagnostic log family
/// wholesale, the three configuration SHAPE files, version/environment
/// facts, the audit-chain integrity SUMMARY (never rows), the system
/// self-check output, and a README explaining "what gets bundled" and
/// "how to handle it". Produced locally (<c>{DataDirectory}/support/</c>),
/// never transmitted by the product; retention keeps the last 3 bundles
/// by filename; old bundles prune after a new one is produced.
/// </summary>
/// <remarks>
/// <para>
/// Leak containment is FAIL-CLOSED: every candidate file passes the
/// <see cref="SentinelScanner"/> before it is copied into the archive, and
/// every generated document is scanned before it is written. Any sentinel
/// hit aborts the entire bundle with a generic error naming only the file
/// family, the gate, and the timestamp — never the canary, the key, the
/// pattern, the matched value, or the line.
/// </para>
/// <para>
/// An aggregate plain <c>&lt;= 250 MiB</c> cap (OOM defense for a
/// corrupted multi-GB log) is enforced as running state across all copies,
/// aborting (no partial bundle) with the SAME generic error and gate
/// <c>"size-cap"</c> before exceeding. Each file's byte count is its length
/// on disk when it is measured.
/// </para>
/// <para>
/// Audit handling: only the chain integrity SUMMARY (verified yes/no, the
/// event count and the first broken sequence) and per-<c>EventType</c>
/// counts are included. Audit rows are NEVER re-emitted, and raw
/// <c>SubjectRef</c>/<c>CorrelationId</c> strings are never emitted. The
/// summary query runs in a fresh scope.
/// </para>
/// </remarks>
/// <param name="options">The Gateway options, for the data directory.</param>
/// <param name="scopeFactory">Scope factory, for the integrity-summary connection and the self-check service.</param>
/// <param name="clock">Clock for "now".</param>
/// <param name="logger">Logger for the bundle assembly.</param>
public sealed class SupportBundleAssembler(
    Microsoft.Extensions.Options.IOptions<NorvaNo.GatewayServer.Configuration.GatewayOptions> options,
    Microsoft.Extensions.DependencyInjection.IServiceScopeFactory scopeFactory,
    Common.Time.IClock clock,
    Microsoft.Extensions.Logging.ILogger<SupportBundleAssembler> logger)
{
    /// <summary>The plain aggregate content cap, enforced as running state across all copies (OOM defense for a corrupted multi-GB log).</summary>
    public const long MaxContentBytes = 262_144_000L;

    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
    };

    private static readonly string[] ExcludedExtensions =
        [
            ".db",
            ".db-wal",
            ".db-shm",
            ".sqlite",
            ".pfx",
            ".p12",
            ".key",
        ];

    /// <summary>The aggregate content cap the assembler enforces. Settable so tests can exercise the abort path without writing hundreds of megabytes; production always uses <see cref="MaxContentBytes"/>.</summary>
    internal long MaxContentBytesEffective { get; set; } = MaxContentBytes;

    /// <summary>
    /// Produce the bundle. Never returns partial contents: a sentinel hit,
    /// the size cap, an I/O or disposal failure all discard the temp file
    /// and throw a <see cref="BundleAbortedException"/> (or rethrow the
    /// original failure) with no archive left on disk.
    /// </summary>
    /// <param name="scanner">The built <see cref="SentinelScanner"/>.</param>
    /// <param name="cancellationToken">Cancellation for the bundle assembly.</param>
    public async System.Threading.Tasks.Task<BundleResult> ProduceAsync(SentinelScanner scanner, System.Threading.CancellationToken cancellationToken)
    {
        // Validation runs before any directory or file is created.
        System.ArgumentNullException.ThrowIfNull(scanner);
        var dataRoot = options.Value.DataDirectory;
        var supportDir = System.IO.Path.Combine(dataRoot, "support");
        System.IO.Directory.CreateDirectory(supportDir);
        // The local yyyyMMdd-HHmmss stamp is fixed-width and zero-padded, so ordinal name order
        // equals chronological order. PruneOldBundles relies on this.
        var fileName = $"support-bundle-{clock.UtcNow.ToLocalTime():yyyyMMdd-HHmmss}.zip";
        var finalPath = System.IO.Path.Combine(supportDir, fileName);
        var tempPath = finalPath + ".tmp";
        // This is the running total shared by every entry through ref, so the cap applies to the
        // whole archive and not per file.
        long contentBytes = 0;
        try
        {
            // Both using blocks must close before the Move. Disposing the archive writes the ZIP
            // central directory and releases the handle, and a failure there still lands in the
            // catch blocks below.
            using (var zipStream = new System.IO.FileStream(tempPath, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite))
            using (var zip = new System.IO.Compression.ZipArchive(zipStream, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: false))
            {
                AddLogsTree(zip, scanner, dataRoot, ref contentBytes, cancellationToken);
                AddConfigShapes(zip, scanner, dataRoot, ref contentBytes, cancellationToken);
                AddGeneratedDocument(zip, scanner, "facts/version.json", BuildVersionFacts(), ref contentBytes);
                AddGeneratedDocument(zip, scanner, "facts/environment.json", BuildEnvironmentFacts(dataRoot), ref contentBytes);
                AddGeneratedDocument(zip, scanner, "facts/audit-summary.json", await BuildAuditSummaryAsync(cancellationToken).ConfigureAwait(false), ref contentBytes);
                AddGeneratedDocument(zip, scanner, "facts/selfcheck.json", await BuildSelfCheckAsync(cancellationToken).ConfigureAwait(false), ref contentBytes);
                AddGeneratedDocument(zip, scanner, "README.md", BuildReadme(), ref contentBytes);
            }

            // The Move is the last step inside the try, so the final name only ever appears for a
            // fully written archive. Overwrite handles a second bundle produced within the same
            // second, which gets the same name.
            System.IO.File.Move(tempPath, finalPath, overwrite: true);
        }
        catch (BundleAbortedException abort)
        {
            // Only the temp file can exist at this point, because the final path is created solely
            // by the Move.
            TryDelete(tempPath);
            logger.LogError("Support bundle production aborted by the {Gate} gate at file family {Family}", abort.Gate, abort.Family);
            throw;
        }
        catch
        {
            // Any other failure, including cancellation and disposal errors, gets the same cleanup
            // and keeps its original exception.
            TryDelete(tempPath);
            throw;
        }

        // Pruning runs only after a successful Move, so the new bundle is one of the three kept,
        // and a failed run deletes no older bundle.
        PruneOldBundles(supportDir, keep: 3);
        var sizeBytes = new System.IO.FileInfo(finalPath).Length;
        // The audit record is appended after the archive is finalized. If the append throws, the
        // finished bundle stays on disk.
        using (var sinkScope = scopeFactory.CreateScope())
        {
            var audit = sinkScope.ServiceProvider.GetRequiredService<AuditSink>();
            await audit.AppendAsync(
                "support.bundle.produced",
                correlationId: $"support-bundle:{System.Guid.NewGuid():N}",
                details: $"Support bundle produced: {fileName} ({sizeBytes} bytes). Produced locally; never transmitted by the product.",
                cancellationToken: cancellationToken).ConfigureAwait(false);
        }

        logger.LogInformation("Support bundle produced: {FileName} ({SizeBytes} bytes)", fileName, sizeBytes);
        return new BundleResult(finalPath, fileName, sizeBytes);
    }

    /// <summary>
    /// Walk <c>{dataRoot}/logs/</c> (the structured CLEF tree AND the raw
    /// agent runtime logs) wholesale, recursing for the per-service and
    /// per-runtime subdirectories, and copy every file through the scan
    /// gate.
    /// </summary>
    /// <remarks>
    /// Files with an excluded extension (databases, key material) are
    /// skipped with a warning that names only the file family. A file the
    /// process cannot read is likewise skipped not fatal — a live
    /// supervisor writing a log is a normal condition, not a bundle-abort
    /// condition — and the skip is recorded in the log as the file family
    /// and exception type.
    /// </remarks>
    private void AddLogsTree(
        System.IO.Compression.ZipArchive zip,
        SentinelScanner scanner,
        string dataRoot,
        ref long contentBytes,
        System.Threading.CancellationToken cancellationToken)
    {
        // The same resolver is used for the environment facts, so the reported log directory
        // matches the tree that was bundled.
        var logsRoot = LogPathResolver.Resolve(dataRoot);
        // A data directory without logs is valid and yields a bundle with no logs/ entries.
        if (!System.IO.Directory.Exists(logsRoot))
        {
            return;
        }

        var files = System.IO.Directory.EnumerateFiles(logsRoot, "*", System.IO.SearchOption.AllDirectories);
        foreach (var path in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Separators are normalized to '/' so ZIP entry names are portable and LogFamilyOf can
            // split on '/'.
            var relative = System.IO.Path.GetRelativePath(logsRoot, path).Replace('\\', '/');
            var family = LogFamilyOf(relative);
            if (IsExcludedByExtension(path))
            {
                // Only the family is logged, never the file name.
                logger.LogWarning("Support bundle skipped an excluded-extension file in family {Family}", family);
                continue;
            }

            AddFileEntry(zip, scanner, path, $"logs/{relative}", family, ref contentBytes);
        }
    }

    /// <summary>
    /// Copy the three configuration SHAPE files only
    /// (<c>network-mode.json</c>, <c>logging-settings.json</c>,
    /// <c>setup/active-agent.json</c>). No other configuration is
    /// included — secrets live only in the encrypted SecretStore, which the
    /// bundler never opens.
    /// </summary>
    private void AddConfigShapes(
        System.IO.Compression.ZipArchive zip,
        SentinelScanner scanner,
        string dataRoot,
        ref long contentBytes,
        System.Threading.CancellationToken cancellationToken)
    {
        var shapes = new[]
        {
            (System.IO.Path.Combine(dataRoot, "config", "network-mode.json"), "config/network-mode.json"),
            (LoggingSettingsFile.PathFor(dataRoot), "config/logging-settings.json"),
            (System.IO.Path.Combine(dataRoot, "setup", "active-agent.json"), "setup/active-agent.json"),
        };
        foreach (var (path, entryName) in shapes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // An absent shape file is skipped silently, so a fresh install still produces a
            // bundle.
            if (!System.IO.File.Exists(path))
            {
                continue;
            }

            // The entry name doubles as the family, so an abort message names the shape file.
            AddFileEntry(zip, scanner, path, entryName, entryName, ref contentBytes);
        }
    }

    /// <summary>
    /// Scan one file through the sentinel gate, then copy it to the ZIP.
    /// A hit aborts the bundle (fail-closed).
    /// </summary>
    private void AddFileEntry(
        System.IO.Compression.ZipArchive zip,
        SentinelScanner scanner,
        string sourcePath,
        string entryName,
        string family,
        ref long contentBytes)
    {
        long fileLength;
        try
        {
            fileLength = new System.IO.FileInfo(sourcePath).Length;
        }
        catch (System.Exception exception) when (exception is System.IO.IOException or System.UnauthorizedAccessException)
        {
            logger.LogWarning("Support bundle could not stat a file in family {Family} ({ExceptionType}); skipped", family, exception.GetType().Name);
            // A file that cannot be measured is skipped without charging the cap.
            return;
        }

        // The cap is charged with the length seen at stat time, before the scan and the copy. A
        // file that fails to open below still keeps its bytes counted against the total.
        EnforceSizeCap(family, fileLength, ref contentBytes);
        try
        {
            // BundleAbortedException is neither an IOException nor an UnauthorizedAccessException.
            // The catch below therefore never swallows a sentinel hit, and it reaches ProduceAsync
            // and aborts the whole bundle.
            // Sharing ReadWrite | Delete lets a live writer keep appending to or rotating the log
            // while it is copied. Exactly the measured bytes are read once, and those same bytes
            // are scanned and written.
            using var source = new System.IO.FileStream(sourcePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete);
            var buffer = new byte[fileLength];
            source.ReadExactly(buffer);
            if (scanner.HasHit(System.Text.Encoding.UTF8.GetString(buffer)))
            {
                throw new BundleAbortedException(family, "sentinel-scan");
            }

            var entry = zip.CreateEntry(entryName, System.IO.Compression.CompressionLevel.Optimal);
            using var destination = entry.Open();
            destination.Write(buffer);
        }
        catch (System.Exception exception) when (exception is System.IO.IOException or System.UnauthorizedAccessException)
        {
            // An unreadable file is skipped, not fatal, because a locked or vanished log is a
            // normal condition here.
            logger.LogWarning("Support bundle could not read a file in family {Family} ({ExceptionType}); skipped", family, exception.GetType().Name);
        }
    }

    /// <summary>
    /// Add one generated-content document (the facts/audit-summary/selfcheck
    /// JSON and the README) through the SAME scan gate and size cap as the
    /// file copies.
    /// </summary>
    private void AddGeneratedDocument(
        System.IO.Compression.ZipArchive zip,
        SentinelScanner scanner,
        string entryName,
        string content,
        ref long contentBytes)
    {
        // The cap is charged in UTF-8 bytes, the size actually written, not in string characters.
        var bytes = System.Text.Encoding.UTF8.GetBytes(content);
        EnforceSizeCap(entryName, bytes.Length, ref contentBytes);
        // Generated text is scanned as a string before anything is written, so a hit leaves no
        // entry behind.
        if (scanner.HasHit(content))
        {
            throw new BundleAbortedException(entryName, "sentinel-scan");
        }

        var entry = zip.CreateEntry(entryName, System.IO.Compression.CompressionLevel.Optimal);
        using var destination = entry.Open();
        destination.Write(bytes);
    }

    private void EnforceSizeCap(string family, long additionalBytes, ref long contentBytes)
    {
        // The abort happens before the running total is exceeded, and a total exactly at the cap
        // is allowed. MaxContentBytes is 250 × 1024 × 1024 = 262,144,000. With 262,000,000 already
        // counted, a 200,000-byte file gives 262,200,000 and aborts.
        if (contentBytes + additionalBytes > this.MaxContentBytesEffective)
        {
            throw new BundleAbortedException(family, "size-cap");
        }

        contentBytes += additionalBytes;
    }

    private static bool IsExcludedByExtension(string path)
    {
        var name = System.IO.Path.GetFileName(path);
        // EndsWith catches a plain "x.db". The ext + "-" test also catches suffixed forms such as
        // "x.db-journal" or "x.key-old". Matching ignores case, so "X.PFX" is excluded too.
        return System.Linq.Enumerable.Any(ExcludedExtensions, ext =>
            name.EndsWith(ext, System.StringComparison.OrdinalIgnoreCase) ||
            name.Contains(ext + "-", System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The file family for one log-tree entry: a subdirectory like
    /// <c>ollama/...</c> is its own family; a top-level file is its own
    /// family under <c>logs/</c>.
    /// </summary>
    private static string LogFamilyOf(string relativePath)
    {
        // For example, "ollama/server.log" maps to family "logs/ollama", and a top-level
        // "gateway.log" maps to "logs/gateway.log".
        var slash = relativePath.IndexOf('/');
        return slash < 0
            ? "logs/" + relativePath
            : "logs/" + relativePath[..slash];
    }

    private string BuildVersionFacts() => System.Text.Json.JsonSerializer.Serialize(new
    {
        product_version = NorvaNo.Bootstrap.Core.Install.NorvaNoVersionInfo.DisplayVersion,
        framework = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
        os = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
        os_architecture = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString(),
        process_architecture = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(),
        generated_utc = clock.UtcNow,
    }, JsonOptions);

    /// <summary>
    /// Environment facts: user-profile path prefixes replaced with
    /// <c>~</c>, runtime modes, marker files, logging mode, default
    /// culture/timezone, free disk space. Every value is a small scalar or
    /// shape string — never user content.
    /// </summary>
    private string BuildEnvironmentFacts(string dataRoot)
    {
        var networkMode = NorvaNo.Bootstrap.Core.Environment.NetworkModeFile.Read(dataRoot);
        var activeAgent = NorvaNo.Bootstrap.Core.Agents.ActiveAgentStore.Read(dataRoot);
        var installedAgents = NorvaNo.Bootstrap.Core.Agents.ActiveAgentStore.ReadInstalled(dataRoot);
        var serviceMarker = NorvaNo.Bootstrap.Core.Environment.SupervisorServiceFiles.TryReadMarker(dataRoot);
        var logging = LoggingSettings.Read(dataRoot, clock.UtcNow);
        // It stays null when the drive cannot be queried, and then serializes as JSON null.
        long? freeBytes = null;
        try
        {
            freeBytes = new System.IO.DriveInfo(System.IO.Path.GetFullPath(dataRoot)).AvailableFreeSpace;
        }
        catch (System.Exception exception) when (exception is System.IO.IOException or System.UnauthorizedAccessException or System.ArgumentException)
        {
            // Free-space is a best-effort environment fact — an unreadable
            // drive / network root does not fail the bundle.
        }

        var facts = new
        {
            data_directory = RedactUserPath(dataRoot),
            log_directory = RedactUserPath(LogPathResolver.Resolve(dataRoot)),
            mode = serviceMarker is not null ? "background-service" : "tray",
            network_mode = networkMode.Mode.ToString(),
            active_agent = activeAgent,
            installed_agents = installedAgents,
            logging_mode = logging.Mode.ToString(),
            support_mode_expires_utc = logging.SupportModeExpiresUtc,
            free_bytes = freeBytes,
            culture = System.Globalization.CultureInfo.CurrentCulture.Name,
            time_zone = System.TimeZoneInfo.Local.Id,
            utc_offset = System.TimeZoneInfo.Local.BaseUtcOffset.ToString(),
            generated_utc = clock.UtcNow,
        };
        return System.Text.Json.JsonSerializer.Serialize(facts, JsonOptions);
    }

    /// <summary>
    /// The integrity SUMMARY only: the verification result plus
    /// per-<c>EventType</c> counts. Audit rows are never re-emitted; raw
    /// <c>SubjectRef</c>/<c>CorrelationId</c> strings are never emitted.
    /// </summary>
    private async System.Threading.Tasks.Task<string> BuildAuditSummaryAsync(System.Threading.CancellationToken cancellationToken)
    {
        // A fresh scope for the integrity summary.
        using var scope = scopeFactory.CreateScope();
        var sink = scope.ServiceProvider.GetRequiredService<AuditSink>();
        var db = scope.ServiceProvider.GetRequiredService<NorvaNo.GatewayServer.Persistence.GatewayDbContext>();
        // The summary carries only the verification outcome, the event count and the first broken
        // sequence.
        var integrity = await sink.VerifyChainIntegrityDetailedAsync(cancellationToken).ConfigureAwait(false);
        // Only EventType and a count per group are projected, so no audit row columns leave the
        // database. Ordering keeps the JSON stable between runs.
        var counts = await db.AuditEvents
            .GroupBy(e => e.EventType)
            .Select(g => new { EventType = g.Key, Count = g.LongCount() })
            .OrderBy(x => x.EventType)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        return System.Text.Json.JsonSerializer.Serialize(new
        {
            integrity_verified = integrity.IsValid,
            event_count = integrity.EventCount,
            broken_at_sequence = integrity.BrokenAtSequence,
            event_type_counts = counts.ToDictionary(c => c.EventType, c => c.Count),
            generated_utc = clock.UtcNow,
        }, JsonOptions);
    }

    private async System.Threading.Tasks.Task<string> BuildSelfCheckAsync(System.Threading.CancellationToken cancellationToken)
    {
        // The self-check service is resolved from its own scope so that scoped dependencies are
        // disposed with it.
        using var scope = scopeFactory.CreateScope();
        var selfCheck = scope.ServiceProvider.GetRequiredService<NorvaNo.GatewayServer.Status.SelfCheckService>();
        var (status, checks) = await selfCheck.RunAsync(cancellationToken).ConfigureAwait(false);
        return System.Text.Json.JsonSerializer.Serialize(new
        {
            status,
            checked_utc = clock.UtcNow,
            checks,
        }, JsonOptions);
    }

    /// <summary>
    /// The bundle's OWN README — what gets bundled, what never does, how
    /// to hand it to support, and (pinning) that no product-owned profiler
    /// or dump tooling ships with NorvaNo.
    /// </summary>
    private string BuildReadme() => $"""
        # NorvaNo support bundle

        Produced {clock.UtcNow:O} (UTC) on this machine. NorvaNo NEVER transmits
        this bundle (or any telemetry) anywhere - you downloaded or opened it
        locally, and sharing it with support is always your manual decision.

        ## What was collected

        - `logs/` - every NorvaNo diagnostic log family, wholesale: the
          structured CLEF `*.log` files per service (gatewayserver, executor,
          trayagent, controlapp, supervisor, mcpbridge, mcpproxy, setupwizard,
          uninstaller, walkthrough), the minimal `*.log` crash-window files beside
          them, and the raw agent runtime logs (`openclaw-gateway.log`,
          `hermes-gateway.log`, `ollama-server.log`) with their `.1` generations.
          These files carry no secrets by design, and every file in this bundle
          passed a fail-closed secret-sentinel scan before packaging.
        - `config/` and `setup/` - configuration SHAPES only: `network-mode.json`,
          `logging-settings.json`, `setup/active-agent.json`. No other
          configuration is included; secrets live only in the encrypted
          SecretStore, which is never read by the bundler.
        - `facts/` - version/build facts, environment facts (user-profile path
          prefixes replaced with `~`), the audit-chain INTEGRITY SUMMARY
          (verification result and event-type counts - never audit rows), and the
          system self-check output.

        Databases (`*.db`), agent configuration files (`openclaw.json`,
        `config.yaml`), workspace contents, and TLS material are never included.

        ## Timestamps - one caveat

        Log FILE NAMES roll on this machine's LOCAL date, while every line
        timestamp inside the files (`@t`) is UTC ISO-8601. When correlating a file
        name to a UTC time near midnight, use this machine's timezone (recorded in
        `facts/environment.json`). This bundle's own file name uses the local
        timestamp too.

        ## Retention

        NorvaNo keeps the last 3 bundles under `support/` in its data directory
        and deletes older ones when a new bundle is produced.

        ## Deep diagnostics

        No profiling or dump tooling ships with NorvaNo. Every NorvaNo
        process exposes the standard .NET diagnostic port for same-user tools
        (`dotnet-trace`, `dotnet-counters`, `dotnet-dump`) against a live install:
        https://learn.microsoft.com/dotnet/core/diagnostics/diagnostic-port
        """;

    /// <summary>Replace the current user's profile path prefix with <c>~</c> so a shared bundle does not carry the local account name.</summary>
    private static string RedactUserPath(string path)
    {
        var userProfile = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        // An empty profile path would otherwise be a prefix of every path.
        if (string.IsNullOrEmpty(userProfile))
        {
            return path;
        }

        // The prefix test ignores case. For example, with profile "C:\Users\x", "C:\Users\x\data"
        // becomes "~\data", and a path outside the profile is returned unchanged.
        return path.StartsWith(userProfile, System.StringComparison.OrdinalIgnoreCase)
            ? "~" + path[userProfile.Length..]
            : path;
    }

    /// <summary>
    /// Retention: the bundle is complete on its own; delete every
    /// <c>support-bundle-*.zip</c> beyond the newest
    /// <paramref name="keep"/> by filename. Only files whose name matches
    /// the bundle pattern are touched; the sweep never throws.
    /// </summary>
    private void PruneOldBundles(string supportDir, int keep)
    {
        try
        {
            // Only names matching the bundle pattern are touched, so the .tmp file of a run in
            // progress is never pruned. Descending ordinal order puts the newest names first, and
            // Skip(keep) yields the rest.
            var bundles = System.IO.Directory.GetFiles(supportDir, "support-bundle-*.zip")
                .OrderByDescending(System.IO.Path.GetFileName, System.StringComparer.Ordinal)
                .Skip(keep);
            foreach (var old in bundles)
            {
                TryDelete(old);
            }
        }
        catch (System.Exception exception) when (exception is System.IO.IOException or System.UnauthorizedAccessException)
        {
            // Pruning failures are logged by exception type only and never fail a bundle that is
            // already produced.
            logger.LogWarning("Support bundle pruning failed ({ExceptionType})", exception.GetType().Name);
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            // File.Delete does not throw for a missing file, so cleanup works when the temp file
            // was never created.
            System.IO.File.Delete(path);
        }
        catch (System.IO.IOException)
        {
            // best-effort cleanup of a partial bundle.
        }
        catch (System.UnauthorizedAccessException)
        {
            // best-effort cleanup of a partial bundle.
        }
    }

    /// <summary>The outcome of a produced bundle.</summary>
    /// <param name="FilePath">The full path of the finished ZIP.</param>
    /// <param name="FileName">The file name (the retention and pruning key).</param>
    /// <param name="SizeBytes">The ZIP's byte length.</param>
    public sealed record BundleResult(string FilePath, string FileName, long SizeBytes);

    /// <summary>
    /// Raised by the fail-closed gates: the bundle is aborted entirely. The
    /// message NEVER contains the matched text, the canary, the HMAC key,
    /// the pattern, or the raw log line — only the gate name, the failing
    /// file's family assignment, and the timestamp.
    /// </summary>
    public sealed class BundleAbortedException(string family, string gate) : System.InvalidOperationException(
        $"Support bundle aborted: the {gate} gate rejected a file in family '{family}' at {System.DateTimeOffset.UtcNow:O}.")
    {
        /// <summary>The file family (log family or configuration-shape family) that failed the gate.</summary>
        public string Family { get; } = family;

        /// <summary>The gate that fired (<c>sentinel-scan</c> or <c>size-cap</c>).</summary>
        public string Gate { get; } = gate;
    }
}
