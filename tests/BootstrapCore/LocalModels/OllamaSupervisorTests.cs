/*
 * Runs OllamaDetector, OllamaSupervisor and OllamaInstaller against the ollama program built under
 * artifacts/stubs/ollama, with a fresh temp data folder per test. The first test shows that the
 * binary found on PATH counts as Foreign until an install manifest records it, and then counts as
 * NorvaNoManaged. The supervisor then starts it, serves a pull and a model listing, and removes
 * its pid file on stop. The second test, which runs only on Linux, gives the installer an
 * ArchiveRunner that lays out data/ollama/bin/ollama, after which detection reports a managed
 * install and the server is running.
 */
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using NorvaNo.Bootstrap.Core.LocalModels;

namespace NorvaNo.Tests.BootstrapCore;

/// <summary>
/// Runs the built Ollama stand-in (artifacts/stubs/ollama/ollama) on 127.0.0.1:11434; the tests
/// share this class so that only one server binds the port at a time.
/// </summary>
[Collection(ProcessWideCollection.Name)]
public class OllamaSupervisorTests : IDisposable
{
    /// <summary>
    /// The folder holding the built ollama executable. It is put on PATH for detection and copied
    /// as the contents of the extracted archive.
    /// </summary>
    private static readonly string StubDirectory = Path.Combine(TestPaths.RepositoryRoot(), "artifacts", "stubs", "ollama");

    /// <summary>
    /// Passed as the data folder to the detector, supervisor and installer; Dispose deletes it.
    /// </summary>
    private readonly string _data = Directory.CreateTempSubdirectory("norvano-ollama-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_data, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public async Task Detects_stand_in_on_path_then_supervises_it_and_lists_a_pulled_model()
    {
        var ct = CancellationToken.None;
        var detector = new OllamaDetector(_data);

        // Without NorvaNo's install manifest the binary on PATH is a foreign install.
        var path = System.Environment.GetEnvironmentVariable("PATH");
        // PATH is restored in the finally block, so only the first detection sees this folder.
        System.Environment.SetEnvironmentVariable("PATH", StubDirectory + Path.PathSeparator + path);
        OllamaDetectionResult foreign;
        try
        {
            foreign = await detector.DetectAsync(ct);
        }
        finally
        {
            System.Environment.SetEnvironmentVariable("PATH", path);
        }

        Assert.Equal(OllamaInstallKind.Foreign, foreign.Kind);
        Assert.Equal(OllamaSupervisionMode.External, foreign.Mode);
        Assert.Equal(Path.Combine(StubDirectory, "ollama"), foreign.BinaryPath);

        // Recorded as the installer records it, the same binary is NorvaNo-managed.
        await OllamaInstallManifestStore.WriteAsync(_data,
            new OllamaInstallManifest { Method = OllamaInstallManifest.MethodLinuxScript, BinaryPath = foreign.BinaryPath! }, ct);
        Assert.Equal(OllamaInstallKind.NorvaNoManaged, (await detector.DetectAsync(ct)).Kind);

        // The supervisor obtains the binary by calling the detector's DetectAsync.
        var supervisor = new OllamaSupervisor(_data, detector.DetectAsync, () => new ServerResourceSettings());
        // StopAsync runs in the finally block below, so the server is shut down even if an
        // assertion fails.
        var (started, error) = await supervisor.StartAsync(null, ct);
        try
        {
            Assert.True(started, error);
            Assert.True(await supervisor.IsRunningAsync(ct));
            Assert.False(string.IsNullOrEmpty(await supervisor.GetVersionAsync(ct)));

            using var http = new HttpClient { BaseAddress = new Uri(OllamaSupervisor.BaseUrl) };
            // The streamed pull body must include a "success" status.
            using var pull = await http.PostAsJsonAsync("/api/pull", new { model = "qwen3:1.7b", stream = true }, ct);
            pull.EnsureSuccessStatusCode();
            Assert.Contains("\"success\"", await pull.Content.ReadAsStringAsync(ct));

            // The own-endpoint half reads the Local FastPath state from the data folder of NORVANO_DATA_DIR.
            var dataDir = System.Environment.GetEnvironmentVariable("NORVANO_DATA_DIR");
            // LocalProviderSource reads NORVANO_DATA_DIR, so it points at this test's folder only
            // around the call and is restored afterwards.
            System.Environment.SetEnvironmentVariable("NORVANO_DATA_DIR", _data);
            IReadOnlyList<LocalProviderDescriptor> providers;
            try
            {
                providers = await LocalProviderSource.DetectAsync(_data, ct);
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("NORVANO_DATA_DIR", dataDir);
            }

            var ollama = Assert.Single(providers, p => p.Kind == LocalProviderKind.Ollama);
            // The pulled id is listed with a display name beginning "Qwen3 1.7B".
            Assert.Contains(ollama.Models, m => m.Id == "qwen3:1.7b" && m.DisplayName.StartsWith("Qwen3 1.7B"));
        }
        finally
        {
            await supervisor.StopAsync(null, ct);
        }

        Assert.False(await supervisor.IsRunningAsync(ct));
        // Stopping the server also removes its pid file.
        Assert.False(File.Exists(supervisor.PidFilePath));
    }

    [Fact]
    public async Task Linux_install_lays_out_the_archive_records_the_manifest_and_starts_the_server()
    {
        // On any other OS the test returns at once and passes without checking anything.
        if (!OperatingSystem.IsLinux()) return;
        var ct = CancellationToken.None;
        var detector = new OllamaDetector(_data);
        var supervisor = new OllamaSupervisor(_data, detector.DetectAsync, () => new ServerResourceSettings());
        var runner = new ArchiveRunner();
        // The hardware probe returns an empty HardwareProfile, and ArchiveRunner does all the
        // network and file work, on the Linux path.
        var installer = new OllamaInstaller(_data, detector, supervisor,
            _ => Task.FromResult(new HardwareProfile()), runner, OllamaDetector.DetectorOs.Linux);
        var progress = new List<OllamaInstallProgress>();

        var (ok, error) = await installer.InstallAsync(new OllamaInstallRequest(), progress.Add, ct);
        try
        {
            Assert.True(ok, error);
            Assert.Equal(OllamaInstallPhase.Completed, progress[^1].Phase);
            // The expected download name uses arm64 on Arm64 machines and amd64 otherwise, and
            // Single requires exactly one recorded download.
            var arch = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "amd64";
            Assert.Equal($"https://ollama.com/download/ollama-linux-{arch}.tgz", Assert.Single(runner.Downloads));
            var detection = await detector.DetectAsync(ct);
            Assert.Equal(OllamaInstallKind.NorvaNoManaged, detection.Kind);
            // The extracted bin folder is placed under data/ollama.
            Assert.Equal(Path.Combine(_data, "ollama", "bin", "ollama"), detection.BinaryPath);
            Assert.True(await supervisor.IsRunningAsync(ct));
        }
        finally
        {
            await supervisor.StopAsync(null, ct);
        }
    }

    // Serves the stand-in as the vendor's .tgz: the "archive" extracts to bin/ollama.
    private sealed class ArchiveRunner : IOllamaInstallerRunner
    {
        /// <summary>
        /// Each URL that DownloadAsync was asked for, in call order.
        /// </summary>
        public List<string> Downloads { get; } = [];

        /// <summary>
        /// Every HEAD check reports false, whatever the URL.
        /// </summary>
        public Task<bool> HeadOkAsync(string url, CancellationToken ct) => Task.FromResult(false);

        public Task<bool> DownloadAsync(string url, string destinationPath, Action<int> progress, CancellationToken ct)
        {
            Downloads.Add(url);
            // The written text never matters, because ExtractTarGzAsync ignores the archive and
            // copies StubDirectory instead.
            File.WriteAllText(destinationPath, "archive");
            // Reports 100 once, as a finished download.
            progress(100);
            return Task.FromResult(true);
        }

        public Task ExtractTarGzAsync(string archivePath, string destinationDirectory, CancellationToken ct)
        {
            var bin = Directory.CreateDirectory(Path.Combine(destinationDirectory, "bin")).FullName;
            // Copies every file from StubDirectory into destination/bin, which yields bin/ollama.
            foreach (var file in Directory.EnumerateFiles(StubDirectory))
            {
                File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
            }

            return Task.CompletedTask;
        }

        [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
        public void MakeExecutable(string path) => File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        public bool FileExists(string path) => File.Exists(path);

        /// <summary>
        /// The members from here on throw NotSupportedException, so an install that called any of
        /// them would fail this test.
        /// </summary>
        public Task ExtractTarZstAsync(string archivePath, string destinationDirectory, CancellationToken ct) => throw new NotSupportedException();
        public Task ExtractZipAsync(string archivePath, string destinationDirectory, CancellationToken ct) => throw new NotSupportedException();
        public void MoveDirectory(string sourceDirectory, string destinationDirectory) => throw new NotSupportedException();
        public Task<(int ExitCode, string? Output)> RunProcessAsync(string fileName, IReadOnlyList<string> arguments,
            IReadOnlyDictionary<string, string>? environment, TimeSpan timeout, bool captureOutput, CancellationToken ct) => throw new NotSupportedException();
        public AuthenticodeResult VerifyAuthenticode(string filePath, string requiredOrganization) => throw new NotSupportedException();
        public void CreateMarkerFile(string path) => throw new NotSupportedException();
        public (bool Found, string? InstallLocation, string? DisplayVersion) FindWindowsUninstallKey() => throw new NotSupportedException();
        public void TryStopProcessesUnder(string? directory) => throw new NotSupportedException();
        public void RemoveWindowsAutostart() => throw new NotSupportedException();
    }
}
