using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Win32;

namespace NorvaNo.Bootstrap.Core.LocalModels {
    /// <summary>
    /// Installs Ollama on the local OS by launching the official installer. Detection, phase
    /// events, and the final result are exposed as plain <c>bool</c>/<c>string</c>, with
    /// <see cref="InstallAsync(OllamaInstallRequest, Action{OllamaInstallProgress}, CancellationToken)"/>
    /// reporting progress through the given <c>Action</c> (invoked on a background thread — the
    /// caller marshals to the UI thread).
    /// </summary>
    public sealed class OllamaInstaller {
        // OS-keyed ollama.com vendor download URLs:
        //   Windows x64: https://ollama.com/download/OllamaSetup.exe
        //   macOS:       https://ollama.com/download/Ollama-darwin.zip (Ollama.app bundle)
        //   Linux:       ollama-linux-{arch}.tar.zst (HEAD-probed, .tgz fallback) plus
        //                ollama-linux-amd64-rocm on machines with a working ROCm stack
        internal const string DownloadBaseUrl = "https://ollama.com/download";

        // Signer records (Apple TeamIdentifier / Windows signer Organization).
        internal const string MacOsTeamIdentifier = "3MU9H2V9Y9";
        /// <summary>
        /// MacAppPath and MacCliPath must stay consistent: the CLI path is the bundle path plus
        /// Contents/Resources/ollama, the same relative path checked inside the staged bundle
        /// before it is moved.
        /// </summary>
        private const string MacAppPath = "/Applications/Ollama.app";
        private const string MacCliPath = "/Applications/Ollama.app/Contents/Resources/ollama";

        // Windows signer Organization.
        internal const string WindowsSignerOrganization = "Ollama Inc.";

        // ---- construction --------------------------------------------------------------------

        private readonly string _dataDirectory;
        /// <summary>
        /// Detection decides whether an install happens at all: a NorvaNo-managed result skips
        /// straight to starting the server, and a foreign result fails without touching anything.
        /// </summary>
        private readonly OllamaDetector _detector;
        private readonly OllamaSupervisor _supervisor;
        /// <summary>
        /// Held as a delegate rather than the profiler so tests can supply a fixed or throwing
        /// hardware profile; the public constructor passes profiler.ProbeAsync.
        /// </summary>
        private readonly Func<CancellationToken, Task<HardwareProfile>> _profileResolver;
        private readonly IOllamaInstallerRunner _runner;
        private readonly OllamaDetector.DetectorOs _os;

        /// <summary>
        /// A null profiler throws here, before the delegate is built, so the error names profiler
        /// instead of profileResolver.
        /// </summary>
        public OllamaInstaller(string dataDirectory, OllamaDetector detector, OllamaSupervisor supervisor, HardwareProfiler profiler)
            : this(dataDirectory, detector, supervisor, (profiler ?? throw new ArgumentNullException(nameof(profiler))).ProbeAsync, new DefaultOllamaInstallerRunner(), null) {
        }

        // Internal constructor for the test suite: a null OS override resolves the real OS.
        internal OllamaInstaller(string dataDirectory, OllamaDetector detector, OllamaSupervisor supervisor, Func<CancellationToken, Task<HardwareProfile>> profileResolver, IOllamaInstallerRunner runner, OllamaDetector.DetectorOs? osOverride) {
            _dataDirectory = dataDirectory ?? throw new ArgumentNullException(nameof(dataDirectory));
            _detector = detector ?? throw new ArgumentNullException(nameof(detector));
            _supervisor = supervisor ?? throw new ArgumentNullException(nameof(supervisor));
            _profileResolver = profileResolver ?? throw new ArgumentNullException(nameof(profileResolver));
            _runner = runner ?? throw new ArgumentNullException(nameof(runner));
            // Every platform branch is chosen from _os, never by querying the OS again, so an
            // override steers the whole install consistently.
            _os = osOverride ?? CurrentOs();
        }

        // The download scratch directory under the data root.
        internal string DownloadsDirectory { get => Path.Combine(_dataDirectory, "downloads"); }

        // ---- installer -----------------------------------------------------------------------

        /// <summary>
        /// Install Ollama (or take over a NorvaNo-managed install and finish starting it) and
        /// start its server. Returns <c>Success</c> = whether the server ended up reachable;
        /// <c>Error</c> is <c>null</c> on success, otherwise a human-readable message.
        /// Never throws for failures inside the install — they are reported the same way a failed phase reports them.
        /// </summary>
        public async Task<(bool Success, string Error)> InstallAsync(OllamaInstallRequest request, Action<OllamaInstallProgress> progress, CancellationToken ct) {
            // Null arguments throw rather than being reported, because the catch-all below only
            // covers work inside InstallCoreAsync.
            ArgumentNullException.ThrowIfNull(request);
            ArgumentNullException.ThrowIfNull(progress);

            try {
                return await InstallCoreAsync(request, progress, ct).ConfigureAwait(false);
            } catch (Exception ex) {
                // The OperationCanceled case is checked first so cancellation reports "install was
                // cancelled".
                string message = ex is OperationCanceledException ? "The install was cancelled." : "Install failed: " + ex.Message;
                // A failure thrown after some phases already ran still ends in exactly one Failed
                // event, so a listener always sees a terminal phase.
                return Fail(progress, message);
            }
        }

        // ---- phase 1: detection + hardware probe ---------------------------------------------

        // The body of InstallAsync, run under its catch-all wrapper.
        private async Task<(bool Success, string Error)> InstallCoreAsync(OllamaInstallRequest request, Action<OllamaInstallProgress> progress, CancellationToken ct) {
            var detection = await _detector.DetectAsync(ct).ConfigureAwait(false);
            switch (detection.Kind) {
                // A managed install that is already present does not re-download or rewrite the
                // manifest; it only repeats the takeover and starts the server.
                case OllamaInstallKind.NorvaNoManaged:
                    // Takeover shortcut: on Windows, re-stop the recorded install's tray app and
                    // re-remove its autostart registration before starting the server.
                    if (_os == OllamaDetector.DetectorOs.Windows && detection.BinaryPath is { } recordedPath) {
                        progress(new OllamaInstallProgress(OllamaInstallPhase.Takeover, -1, "Already installed; re-running the tray-app takeover."));
                        TakeoverWindows(Path.GetDirectoryName(recordedPath));
                    }
                    return await StartServerAsync(progress, ct).ConfigureAwait(false);
                // A foreign install is left alone and reported as a failure, even though Ollama is
                // present.
                case OllamaInstallKind.Foreign:
                    return Fail(progress, "An existing Ollama install was detected (" + detection.Detail + "); it runs in external mode and NorvaNo will not modify it.");
            }

            // The scratch directory is created only after the detection shortcuts, so an install
            // that is already present leaves no directory behind.
            Directory.CreateDirectory(DownloadsDirectory);

            switch (_os) {
                case OllamaDetector.DetectorOs.Windows:
                    return await InstallWindowsAsync(request, progress, ct).ConfigureAwait(false);
                case OllamaDetector.DetectorOs.MacOs:
                    return await InstallMacOsAsync(request, progress, ct).ConfigureAwait(false);
                case OllamaDetector.DetectorOs.Linux:
                    // The script fallback is used only when the caller asks for it; every other
                    // LinuxPath value takes the tarball route.
                    return request.LinuxPath == LinuxInstallPath.ScriptFallback
                        ? await InstallLinuxScriptFallbackAsync(request, progress, ct).ConfigureAwait(false)
                        : await InstallLinuxPrimaryAsync(request, progress, ct).ConfigureAwait(false);
                default:
                    return Fail(progress, "Ollama installation is not supported on this platform.");
            }
        }

        // Starts the supervised server, forwarding its status messages as StartServer events.
        private async Task<(bool Success, string Error)> StartServerAsync(Action<OllamaInstallProgress> progress, CancellationToken ct) {
            progress(new OllamaInstallProgress(OllamaInstallPhase.StartServer, -1, "Starting the Ollama server..."));
            // Supervisor messages are relayed with progress -1, which marks a phase without a
            // percentage, the same as other indeterminate steps.
            var (started, startError) = await _supervisor.StartAsync(msg => progress(new OllamaInstallProgress(OllamaInstallPhase.StartServer, -1, msg)), ct).ConfigureAwait(false);
            if (!started) {
                // A start failure without its own message still yields a non-null error, keeping
                // the rule that Error is null only on success.
                return Fail(progress, startError ?? "The Ollama server failed to start.");
            }
            progress(new OllamaInstallProgress(OllamaInstallPhase.Completed, 100, "Ollama is installed and running."));
            return (true, null);
        }

        // Records how Ollama was installed under the data root.
        private Task WriteManifestAsync(string method, string binaryPath, string? version, CancellationToken ct) {
            return OllamaInstallManifestStore.WriteAsync(_dataDirectory, new OllamaInstallManifest { Method = method, BinaryPath = binaryPath, OllamaVersion = version }, ct);
        }

        // Reports a Failed phase event and returns the matching failure result.
        private static (bool Success, string Error) Fail(Action<OllamaInstallProgress> progress, string message) {
            progress(new OllamaInstallProgress(OllamaInstallPhase.Failed, -1, message));
            return (false, message);
        }

        // Appends an escaped ?version= query when a pinned version is given.
        internal static string BuildDownloadUrl(string baseUrl, string? version) {
            if (!string.IsNullOrWhiteSpace(version)) {
                // The version is escaped so characters such as '&' or spaces cannot break the
                // query; for example "0.5.7" gives "...?version=0.5.7". Null, empty or whitespace
                // leaves the URL unchanged.
                return baseUrl + "?version=" + Uri.EscapeDataString(version);
            }
            return baseUrl;
        }

        // Best-effort file cleanup (ignores missing files and IO failures).
        private static void TryDelete(string path) {
            try {
                if (File.Exists(path)) File.Delete(path);
            } catch {
                // Ignore cleanup failures.
            }
        }

        // The last maxChars characters of a process's output, for error messages.
        private static string Tail(string? text, int maxChars = 400) {
            if (string.IsNullOrWhiteSpace(text)) {
                return "(no output)";
            }
            string trimmed = text.Trim();
            if (trimmed.Length > maxChars) {
                // The ellipsis marks the cut; with maxChars 400 a 1000-character output keeps only
                // its last 400 characters, where errors usually appear.
                return "…" + trimmed.Substring(trimmed.Length - maxChars);
            }
            return trimmed;
        }

        private static OllamaDetector.DetectorOs CurrentOs() {
            if (OperatingSystem.IsWindows()) return OllamaDetector.DetectorOs.Windows;
            if (OperatingSystem.IsLinux()) return OllamaDetector.DetectorOs.Linux;
            if (OperatingSystem.IsMacOS()) return OllamaDetector.DetectorOs.MacOs;
            return OllamaDetector.DetectorOs.Other;
        }

        // Downloads the vendor archive <c>ollama-linux-{arch}</c>, plus the separately named
        // <c>ollama-linux-{arch}-rocm</c> archive on working-ROCm amd64, and extracts both into the
        // tarball-method install directory.
        private async Task<(bool Success, string Error)> InstallLinuxPrimaryAsync(OllamaInstallRequest request, Action<OllamaInstallProgress> progress, CancellationToken ct) {
            string? arch = MapLinuxArchToken(RuntimeInformation.OSArchitecture);
            if (arch == null) {
                return Fail(progress, $"Unsupported Linux architecture: {RuntimeInformation.OSArchitecture}.");
            }

            // The probe runs before any download so the ROCm decision is known up front; a failed
            // probe gives Unknown, which is never RocmWorking, so only the base archive is
            // fetched.
            var profile = await SafeProbeAsync(ct).ConfigureAwait(false);

            var (success, error) = await DownloadAndExtractLinuxArchiveAsync("ollama-linux-" + arch, request.PinnedVersion, progress, ct).ConfigureAwait(false);
            if (!success) return (false, error);

            // ROCm archive (amd64 only): extracted into the same install directory.
            if (profile.RocmWorking && arch == "amd64") {
                (success, error) = await DownloadAndExtractLinuxArchiveAsync("ollama-linux-" + arch + "-rocm", request.PinnedVersion, progress, ct).ConfigureAwait(false);
                if (!success) return (false, error);
            }

            string? binaryPath = ResolveLinuxTarballBinary();
            if (binaryPath == null) {
                return Fail(progress, "The archive extracted but the ollama binary was not found under the data root.");
            }
            // Permission bits may not survive extraction, so the binary is marked executable
            // before the server can launch it.
            _runner.MakeExecutable(binaryPath);

            await WriteManifestAsync(OllamaInstallManifest.MethodLinuxTarball, binaryPath, request.PinnedVersion, ct).ConfigureAwait(false);
            return await StartServerAsync(progress, ct).ConfigureAwait(false);
        }

        // Sends HEAD to "{baseUrl}/{archiveBaseName}.tar.zst" (.tgz fallback), downloads the
        // archive into the installer's Downloads directory, and extracts it into the install
        // directory. Progress is scoped to the Download and Extract phases since the caller calls
        // this for both the base archive and the optional ROCm archive.
        private async Task<(bool Success, string Error)> DownloadAndExtractLinuxArchiveAsync(string archiveBaseName, string? pinnedVersion, Action<OllamaInstallProgress> progress, CancellationToken ct) {
            string zstUrl = BuildDownloadUrl(DownloadBaseUrl + "/" + archiveBaseName + ".tar.zst", pinnedVersion);
            // A failed or negative HEAD falls back to .tgz without error; if neither exists, the
            // download itself fails.
            bool useZst = await _runner.HeadOkAsync(zstUrl, ct).ConfigureAwait(false);
            string extension = useZst ? ".tar.zst" : ".tgz";
            string url = useZst ? zstUrl : BuildDownloadUrl(DownloadBaseUrl + "/" + archiveBaseName + ".tgz", pinnedVersion);
            string archivePath = Path.Combine(DownloadsDirectory, archiveBaseName + extension);
            string downloadMessage = "Downloading " + archiveBaseName + extension + "...";
            progress(new OllamaInstallProgress(OllamaInstallPhase.Download, 0, downloadMessage));
            if (!await _runner.DownloadAsync(url, archivePath, p => progress(new OllamaInstallProgress(OllamaInstallPhase.Download, p, downloadMessage)), ct).ConfigureAwait(false)) {
                return Fail(progress, "Failed to download " + url + ".");
            }

            progress(new OllamaInstallProgress(OllamaInstallPhase.Extract, -1, "Extracting " + archiveBaseName + extension + "..."));
            string installDirectory = GetLinuxInstallDirectory();
            // The extractor must match the extension chosen above, because both downloads save the
            // archive under that extension.
            if (useZst) {
                await _runner.ExtractTarZstAsync(archivePath, installDirectory, ct).ConfigureAwait(false);
            } else {
                await _runner.ExtractTarGzAsync(archivePath, installDirectory, ct).ConfigureAwait(false);
            }
            // The archive is deleted only after extraction succeeds; a failed download or an
            // extraction that throws leaves its file in the downloads directory.
            TryDelete(archivePath);
            return (true, null);
        }

        // The opt-in script fallback for a Linux machine with a GPU present but no working driver.
        // Runs the vendor install script, then checks that /usr/local/bin/ollama exists — a
        // successful script run alone is not trusted.
        private async Task<(bool Success, string Error)> InstallLinuxScriptFallbackAsync(OllamaInstallRequest request, Action<OllamaInstallProgress> progress, CancellationToken ct) {
            // Only offered on a GPU machine whose driver is missing.
            var profile = await SafeProbeAsync(ct).ConfigureAwait(false);
            // A machine with a working driver, no GPU, or an Unknown state from a failed probe is
            // refused here.
            if (profile.GpuState != GpuDriverState.DetectedNoDriver) {
                return Fail(progress, "The script fallback is only offered when GPU hardware is present without a working driver; use the standard install instead.");
            }

            var (scriptSuccess, scriptError) = await LinuxOllamaScriptFallback.RunAsync(_runner, DownloadsDirectory, request.PinnedVersion, progress, ct).ConfigureAwait(false);
            if (!scriptSuccess) {
                return Fail(progress, scriptError ?? "The install script failed.");
            }

            string installedCliPath = "/usr/local/bin/ollama";
            // The script's own success is not enough; the binary it should have placed must
            // actually exist.
            if (!_runner.FileExists(installedCliPath)) {
                return Fail(progress, "The install script completed but '" + installedCliPath + "' was not found.");
            }

            await WriteManifestAsync(OllamaInstallManifest.MethodLinuxScript, installedCliPath, request.PinnedVersion, ct).ConfigureAwait(false);
            return await StartServerAsync(progress, ct).ConfigureAwait(false);
        }

        // The extraction target for the vendor tarball method: a directory under the NorvaNo
        // data root.
        internal string GetLinuxInstallDirectory() {
            return Path.Combine(_dataDirectory, "ollama");
        }

        // Locates the ollama binary after extraction: bin/ollama under the install directory,
        // or ollama directly at its root.
        private string? ResolveLinuxTarballBinary() {
            string installDirectory = GetLinuxInstallDirectory();
            string[] candidates = [
                Path.Combine(installDirectory, "bin", "ollama"),
                Path.Combine(installDirectory, "ollama"),
            ];
            foreach (string candidate in candidates) {
                // bin/ollama is checked first, so it wins when both layouts are present.
                if (_runner.FileExists(candidate)) return candidate;
            }
            return null;
        }

        // Architecture token mapping for the vendor archive names (x64->amd64, arm64->arm64);
        // null means unsupported.
        internal static string? MapLinuxArchToken(Architecture architecture) {
            return architecture switch {
                Architecture.X64 => "amd64",
                Architecture.Arm64 => "arm64",
                _ => null,
            };
        }

        // A hardware-probe failure is not fatal for installing — it yields an "unknown" GPU state.
        private async Task<HardwareProfile> SafeProbeAsync(CancellationToken ct) {
            try {
                return await _profileResolver(ct).ConfigureAwait(false);
            } catch {
                // An empty profile with Unknown GPU state makes the ROCm and script-fallback
                // checks both fail closed.
                return new HardwareProfile { GpuState = GpuDriverState.Unknown };
            }
        }

        // ---- phases 2-5 (macOS: .app bundle) --------------------------------------------------

        // Applications-folder bundle install: download Ollama-darwin.zip, stage-extract the .app,
        // verify the bundle's code signature and TeamIdentifier, then move the verified bundle
        // into /Applications (an existing install is never overwritten) and record macos-zip.
        private async Task<(bool Success, string Error)> InstallMacOsAsync(OllamaInstallRequest request, Action<OllamaInstallProgress> progress, CancellationToken ct) {
            string url = BuildDownloadUrl(DownloadBaseUrl + "/Ollama-darwin.zip", request.PinnedVersion);
            string zipPath = Path.Combine(DownloadsDirectory, "Ollama-darwin.zip");
            progress(new OllamaInstallProgress(OllamaInstallPhase.Download, 0, "Downloading Ollama-darwin.zip..."));
            if (!await _runner.DownloadAsync(url, zipPath, p => progress(new OllamaInstallProgress(OllamaInstallPhase.Download, p, "Downloading Ollama-darwin.zip...")), ct).ConfigureAwait(false)) {
                return Fail(progress, "Failed to download " + url + ".");
            }

            string extractionDirectory = Path.Combine(DownloadsDirectory, "ollama-darwin-staging");
            // Leftovers from an earlier attempt are cleared so the bundle check below cannot pass
            // on stale files.
            TryDeleteDirectory(extractionDirectory);
            progress(new OllamaInstallProgress(OllamaInstallPhase.Extract, -1, "Extracting Ollama.app..."));
            await _runner.ExtractZipAsync(zipPath, extractionDirectory, ct).ConfigureAwait(false);
            TryDelete(zipPath);

            string stagedApp = extractionDirectory + "/Ollama.app";
            if (!_runner.FileExists(stagedApp + "/Contents/Resources/ollama")) {
                TryDeleteDirectory(extractionDirectory);
                return Fail(progress, "The archive did not contain the expected Ollama.app bundle.");
            }

            progress(new OllamaInstallProgress(OllamaInstallPhase.Verify, -1, "Verifying the app's code signature..."));
            // --deep --strict checks nested code as well, so a modified helper inside the bundle
            // fails verification too.
            var (verifyExitCode, verifyOutput) = await _runner.RunProcessAsync("/usr/bin/codesign", [
                "--verify",
                "--deep",
                "--strict",
                stagedApp,
            ], MacNoStartEnv, TimeSpan.FromMinutes(2), true, ct).ConfigureAwait(false);
            // Each rejection removes the staging directory so an unverified bundle is never left
            // lying around.
            if (verifyExitCode != 0) {
                TryDeleteDirectory(extractionDirectory);
                return Fail(progress, "codesign rejected Ollama.app: " + Tail(verifyOutput));
            }

            var (teamExitCode, teamOutput) = await _runner.RunProcessAsync("/usr/bin/codesign", [
                "-dvv",
                stagedApp,
            ], MacNoStartEnv, TimeSpan.FromMinutes(2), true, ct).ConfigureAwait(false);
            // A valid signature from any developer passes --verify, so the team identifier is
            // compared exactly as well.
            if (teamExitCode != 0 || teamOutput is null || !teamOutput.Contains("TeamIdentifier=" + MacOsTeamIdentifier, StringComparison.Ordinal)) {
                TryDeleteDirectory(extractionDirectory);
                return Fail(progress, "Ollama.app is signed by an unexpected team (expected TeamIdentifier=" + MacOsTeamIdentifier + ").");
            }

            // The existence check comes after verification, so an unverified bundle never reaches
            // this point; a present CLI means some install already owns /Applications/Ollama.app.
            if (_runner.FileExists(MacCliPath)) {
                TryDeleteDirectory(extractionDirectory);
                return Fail(progress, "/Applications/Ollama.app already exists; refusing to overwrite it.");
            }

            progress(new OllamaInstallProgress(OllamaInstallPhase.Install, -1, "Installing Ollama.app into /Applications..."));
            try {
                // The verified stagedApp is moved into /Applications.
                _runner.MoveDirectory(stagedApp, MacAppPath);
            } catch (Exception ex) {
                TryDeleteDirectory(extractionDirectory);
                return Fail(progress, "Could not move Ollama.app into /Applications: " + ex.Message);
            }
            // This failure does not clean up, because the bundle may already be in /Applications.
            if (!_runner.FileExists(MacCliPath)) {
                return Fail(progress, "Ollama.app was installed but '" + MacCliPath + "' was not found.");
            }

            await WriteManifestAsync(OllamaInstallManifest.MethodMacOsZip, MacCliPath, request.PinnedVersion, ct).ConfigureAwait(false);
            return await StartServerAsync(progress, ct).ConfigureAwait(false);
        }

        // Best-effort directory cleanup (ignores missing directories and IO failures).
        private static void TryDeleteDirectory(string path) {
            try {
                if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
            } catch {
                // Ignore cleanup failures.
            }
        }

        // ---- phases 3-5 (Windows: Authenticode-verify installer, run/wait/200) ----------------

        // Runs the official installer with /VERYSILENT /NORESTART /SUPPRESSMSGBOXES.
        private async Task<(bool Success, string Error)> InstallWindowsAsync(OllamaInstallRequest request, Action<OllamaInstallProgress> progress, CancellationToken ct) {
            string url = BuildDownloadUrl(DownloadBaseUrl + "/OllamaSetup.exe", request.PinnedVersion);
            string setupPath = Path.Combine(DownloadsDirectory, "OllamaSetup.exe");
            progress(new OllamaInstallProgress(OllamaInstallPhase.Download, 0, "Downloading OllamaSetup.exe..."));
            if (!await _runner.DownloadAsync(url, setupPath, p => progress(new OllamaInstallProgress(OllamaInstallPhase.Download, p, "Downloading OllamaSetup.exe...")), ct).ConfigureAwait(false)) {
                return Fail(progress, "Failed to download " + url + ".");
            }

            progress(new OllamaInstallProgress(OllamaInstallPhase.Verify, -1, "Verifying the installer's Authenticode signature..."));
            // The installer runs only after its signer organization matches, so an unverified
            // download is deleted and never executed.
            var signature = _runner.VerifyAuthenticode(setupPath, WindowsSignerOrganization);
            if (!signature.IsValid) {
                TryDelete(setupPath);
                return Fail(progress, "Installer signature rejected: " + signature.Error);
            }

            // The marker is created before the installer runs so it is already there when setup
            // starts.
            _runner.CreateMarkerFile(GetUpgradedMarkerPath());
            progress(new OllamaInstallProgress(OllamaInstallPhase.Install, -1, "Running the Ollama installer..."));
            // Passing false here, unlike the true for codesign, means the setup output is not
            // needed; only the exit code is checked.
            var (exitCode, _) = await _runner.RunProcessAsync(setupPath, ["/VERYSILENT", "/NORESTART", "/SUPPRESSMSGBOXES"], null, TimeSpan.FromMinutes(10), false, ct).ConfigureAwait(false);
            if (exitCode != 0) {
                // On a non-zero exit the setup file is kept, since deletion happens only after
                // success.
                return Fail(progress, $"OllamaSetup.exe exited with code {exitCode}.");
            }
            TryDelete(setupPath);

            var (keyFound, installLocation, displayVersion) = _runner.FindWindowsUninstallKey();
            // The trailing separator is trimmed so the install directory compares consistently
            // with the process-stop scope and the manifest path.
            string installDirectory = keyFound && !string.IsNullOrWhiteSpace(installLocation)
                ? installLocation.TrimEnd(Path.DirectorySeparatorChar)
                : WindowsOllamaRegistry.GetDefaultInstallDirectory();
            string binaryPath = Path.Combine(installDirectory, "ollama.exe");
            if (!_runner.FileExists(binaryPath)) {
                return Fail(progress, "The installer completed but '" + binaryPath + "' was not found.");
            }

            // The registry display version wins over the requested pin, since it reports what was
            // actually installed.
            await WriteManifestAsync(OllamaInstallManifest.MethodWindowsInstaller, binaryPath, displayVersion ?? request.PinnedVersion, ct).ConfigureAwait(false);

            // Stop the installed tray app and remove its autostart registration; the server is
            // started under supervision instead.
            progress(new OllamaInstallProgress(OllamaInstallPhase.Takeover, -1, "Stopping the Ollama tray app and removing its autostart registration..."));
            // The tray app is stopped after installing so it cannot hold the server port that the
            // supervisor is about to bind.
            TakeoverWindows(installDirectory);

            return await StartServerAsync(progress, ct).ConfigureAwait(false);
        }

        // The tray-app takeover, shared by the install phase and the takeover-shortcut phase:
        // stop processes running from the install directory, then remove the per-user autostart
        // registration.
        private void TakeoverWindows(string installDirectory) {
            _runner.TryStopProcessesUnder(installDirectory);
            _runner.RemoveWindowsAutostart();
        }

        // The marker file created before the Windows installer runs.
        internal static string GetUpgradedMarkerPath() {
            return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Ollama", "upgraded");
        }

        /// <summary>
        /// OLLAMA_NO_START is set to 1 for the codesign runs.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> MacNoStartEnv = new Dictionary<string, string> { ["OLLAMA_NO_START"] = "1" };
    }
}
