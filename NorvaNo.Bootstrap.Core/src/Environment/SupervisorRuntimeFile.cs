using System.Diagnostics;
using System.Text.Json;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Published by the detached supervisor. It advertises where the supervisor process can be
/// reached over IPC; it holds no connection secret.
/// </summary>
public sealed record SupervisorRuntimeRecord(
    int Pid,
    long StartTimeUtcTicks,
    string SocketPath,
    bool WaitingForDesktopSession,
    bool WaitingForSecretStore,
    DateTimeOffset UpdatedUtc);

/// <summary>
/// Reads and writes the non-secret IPC rendezvous under NorvaNo's config directory.
/// Read/parse failures are treated as "no supervisor".
/// </summary>
public static class SupervisorRuntimeFile
{
    public const string FileName = "supervisor-endpoint.json";

    /// <summary>
    /// Names are written in camelCase, and reading is case-insensitive, so PascalCase property
    /// names also bind.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    public static string GetPath(string dataDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        // For example, "/data" gives "/data/config/supervisor-endpoint.json".
        return Path.Combine(dataDirectory, "config", FileName);
    }

    /// <summary>Returns null for an absent, truncated, unreadable, or malformed file.</summary>
    public static SupervisorRuntimeRecord? TryRead(string dataDirectory)
    {
        try
        {
            // A blank directory throws ArgumentException, which the filter below does not catch.
            string path = GetPath(dataDirectory);
            // A file containing the JSON literal null also yields null.
            return File.Exists(path) ? JsonSerializer.Deserialize<SupervisorRuntimeRecord>(File.ReadAllText(path), JsonOptions) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public static void Write(string dataDirectory, SupervisorRuntimeRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        string path = GetPath(dataDirectory);
        _ = Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a side file and moving it over the target means readers see either the old
        // record or the complete new one, never a partial write.
        string temporaryPath = path + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(record, JsonOptions));
        File.Move(temporaryPath, path, overwrite: true);
    }

    public static void Delete(string dataDirectory)
    {
        try
        {
            string path = GetPath(dataDirectory);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Deleting a stale discovery file is cleanup only. No endpoint or credential is stored here.
        }
    }

    /// <summary>
    /// Confirms the recorded PID and immutable start identity are still one alive process. A reused
    /// PID with another start identity is treated as missing, never killed or adopted.
    /// </summary>
    public static bool IsSupervisorAlive(SupervisorRuntimeRecord? record)
    {
        // This rejects a null record and any PID or start identity of zero or less.
        if (record is not { Pid: > 0, StartTimeUtcTicks: > 0 })
        {
            return false;
        }

        try
        {
            using Process process = Process.GetProcessById(record.Pid);
            // A reused PID fails the start-identity comparison. A vanished PID makes
            // GetProcessById throw, which the catch turns into false.
            return !process.HasExited && ReadStableStartIdentity(process) == record.StartTimeUtcTicks;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>The current supervisor process identity: its PID and stable start identity.</summary>
    public static (int Pid, long StartTimeUtcTicks) CurrentProcessIdentity()
    {
        using Process current = Process.GetCurrentProcess();
        return (System.Environment.ProcessId, ReadStableStartIdentity(current));
    }

    /// <summary>
    /// Outside Linux, the process start time in UTC ticks. On Linux, the start time field of
    /// /proc/&lt;pid&gt;/stat; a procfs problem fails as an error instead of falling back to a
    /// different clock.
    /// </summary>
    internal static long ReadStableStartIdentity(Process process)
    {
        ArgumentNullException.ThrowIfNull(process);

        if (!OperatingSystem.IsLinux())
        {
            return process.StartTime.ToUniversalTime().Ticks;
        }

        string stat = File.ReadAllText($"/proc/{process.Id}/stat");
        // The command name in parentheses may itself contain spaces or ')', so the split starts
        // after the last ')'.
        int commandEnd = stat.LastIndexOf(')');
        if (commandEnd < 0 || commandEnd + 1 >= stat.Length)
        {
            throw new InvalidDataException("The Linux supervisor process identity is unavailable.");
        }

        // Fields after the name begin at proc(5) field 3 (state), so index 19 is field 22,
        // starttime, counted in clock ticks since boot.
        string[] fieldsAfterCommand = stat[(commandEnd + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // NumberStyles.None rejects signs and whitespace. Missing, unparsable or non-positive
        // values all throw rather than fall back.
        if (fieldsAfterCommand.Length <= 19
            || !long.TryParse(fieldsAfterCommand[19], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out long startTicks)
            || startTicks <= 0)
        {
            throw new InvalidDataException("The Linux supervisor process identity is unavailable.");
        }

        // On Linux this is a boot-relative tick count, not DateTime ticks. A recorded value
        // therefore only matches one produced by this same method.
        return startTicks;
    }
}
