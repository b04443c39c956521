using System.Text.Json;
using Microsoft.Extensions.Logging;
using NorvaNo.Logging;

namespace NorvaNo.Tests.Logging;

public sealed class NorvaNoLoggingTests : IDisposable
{
    private readonly string _data = Directory.CreateTempSubdirectory("norvano-logging-").FullName;

    public void Dispose() => Directory.Delete(_data, recursive: true);

    [Fact]
    public void CreateLoggerFactory_writes_compact_json_lines_under_the_service_log_folder()
    {
        // Disposing the factory flushes the sink before the file is read.
        using (var factory = NorvaNoLogging.CreateLoggerFactory("x", _data))
        {
            factory.CreateLogger("Test").LogInformation("hello {Who}", "world");
        }

        // Files live in logs/<service> and are named <service>-*.log; exactly one is expected.
        var file = Assert.Single(Directory.GetFiles(Path.Combine(_data, "logs", "x"), "x-*.log"));
        var line = Assert.Single(File.ReadAllLines(file), l => l.Contains("hello", StringComparison.Ordinal));
        using var json = JsonDocument.Parse(line);
        // "@mt" holds the unrendered template. Each argument and the service name appear as their
        // own fields.
        Assert.Equal("hello {Who}", json.RootElement.GetProperty("@mt").GetString());
        Assert.Equal("world", json.RootElement.GetProperty("Who").GetString());
        Assert.Equal("x", json.RootElement.GetProperty("Service").GetString());
    }

    [Fact]
    public void Support_mode_is_picked_up_live_and_reverts_at_expiry()
    {
        // This factory is disposed explicitly, after the expiry has passed.
        var factory = NorvaNoLogging.CreateLoggerFactory("supportsvc", _data);
        var log = factory.CreateLogger("Test");
        // In Normal mode this debug line is dropped.
        log.LogDebug("debug-normal");

        // The expiry is 3 s ahead, well inside the 15 s that WaitFor allows.
        LoggingSettingsFile.Write(_data, LoggingMode.Support, DateTimeOffset.UtcNow.AddSeconds(3), null);
        Assert.True(WaitFor(() =>
        {
            // A line is logged on every poll, because only lines written after the mode change is
            // seen will appear.
            log.LogDebug("debug-support");
            return ReadLog("supportsvc").Contains("debug-support", StringComparison.Ordinal);
        }));

        Assert.True(WaitFor(() => ReadLog("supportsvc").Contains("auto-reverted", StringComparison.Ordinal)));
        log.LogDebug("debug-after-expiry");
        // Disposing before the read ensures nothing is left buffered.
        factory.Dispose();

        var text = ReadLog("supportsvc");
        Assert.DoesNotContain("debug-normal", text, StringComparison.Ordinal);
        Assert.DoesNotContain("debug-after-expiry", text, StringComparison.Ordinal);
    }

    [Theory]
    [InlineData("""{"mode":"support"}""", LoggingMode.Normal, true)]
    [InlineData("""{"mode":"support","supportModeExpiresUtc":"2000-01-01T00:00:00Z"}""", LoggingMode.Normal, false)]
    [InlineData("""{"mode":"support","supportModeExpiresUtc":"2999-01-01T00:00:00Z"}""", LoggingMode.Support, false)]
    [InlineData("""{"mode":"verbose"}""", LoggingMode.Normal, true)]
    [InlineData("{ not json", LoggingMode.Normal, true)]
    public void Settings_fall_back_to_normal_unless_support_has_a_future_expiry(string json, LoggingMode mode, bool warns)
    {
        var path = LoggingSettingsFile.PathFor(_data);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, json);

        var settings = LoggingSettings.Read(_data, DateTimeOffset.UtcNow);

        Assert.Equal(mode, settings.Mode);
        Assert.Equal(warns, settings.Warning is not null);
    }

    [Fact]
    public void Per_run_services_keep_only_the_newest_run_files()
    {
        var dir = Directory.CreateDirectory(Path.Combine(_data, "logs", "walkthrough")).FullName;
        for (var i = 1; i <= 6; i++)
        {
            // Six earlier run files are dated the 1st through the 6th.
            File.WriteAllText(Path.Combine(dir, $"walkthrough-2020010{i}-000000-p1.log"), "");
        }

        // Starting one more run prunes to five files. The new run plus the four newest old files
        // remain, so the 1st and 2nd are deleted.
        NorvaNoLogging.CreateLoggerFactory("walkthrough", _data).Dispose();

        var files = Directory.GetFiles(dir, "walkthrough-*.log").Select(Path.GetFileName).ToList();
        Assert.Equal(5, files.Count);
        Assert.DoesNotContain("walkthrough-20200101-000000-p1.log", files);
        Assert.DoesNotContain("walkthrough-20200102-000000-p1.log", files);
    }

    private string ReadLog(string service)
    {
        // More than one log file throws here; no file yields "".
        var file = Directory.GetFiles(Path.Combine(_data, "logs", service), "*.log").SingleOrDefault();
        if (file is null)
        {
            return "";
        }

        // The logger still holds the file open, so reading must share write and delete access.
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return new StreamReader(stream).ReadToEnd();
    }

    private static bool WaitFor(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (DateTime.UtcNow < deadline)
        {
            if (condition())
            {
                return true;
            }

            Thread.Sleep(100);
        }

        return false;
    }
}
