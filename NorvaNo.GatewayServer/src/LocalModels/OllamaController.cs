/*
 * Exposes local Ollama management over HTTP. The status call combines install detection,
 * supervisor run state, a hardware probe, model recommendations and the stored local fast-path
 * state into one snapshot. Install and pull check their inputs and preconditions during the
 * request, then hand the work to the shared job runner. When the runner refuses a new job, the
 * caller gets 409 with the current job; otherwise the caller gets 202 with the job id and polls
 * jobs/current for progress. Start and stop first ask the supervisor for the mode and do nothing
 * for external installs. The model list proxies the Ollama server's tag listing.
 */
using System.Net.Http.Json;
using System.Text.Json;
using NorvaNo.Bootstrap.Core.LocalModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace NorvaNo.GatewayServer.LocalModels;

/// <summary>
/// REST endpoints for the local-models surface: status, the install flow (primary path +
/// script fallback with explicit consent), the on-demand model library, and start/stop.
/// Mutations (install, pull) run in background jobs; clients poll the job endpoint.
/// </summary>
[ApiController]
[Route("api/localmodels")]
[Authorize(Policy = "AdminOrLocalSession")]
public sealed class OllamaController : ControllerBase {
    /// <summary>
    /// Used both for install-kind detection and as the source of DataDirectory when the script path
    /// for the consent text is built.
    /// </summary>
    private readonly OllamaDetector _detector;
    private readonly OllamaSupervisor _supervisor;
    private readonly HardwareProfiler _profiler;
    private readonly OllamaJobRunner _jobs;
    /// <summary>
    /// Called once per accepted install request; the installer it returns is captured by the
    /// background job closure.
    /// </summary>
    private readonly Func<OllamaInstaller> _installerFactory;
    /// <summary>
    /// Every call uses the named "Ollama" client with relative paths such as /api/tags, so that
    /// client's base address decides which server is reached.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;

    /// <summary>
    /// The only two linuxPath values accepted; they are compared after trimming and lowercasing and
    /// are also offered to clients in LinuxInstallOptions.Paths.
    /// </summary>
    private const string PathPrimary = "primary";
    private const string PathScriptFallback = "script-fallback";

    /// <summary>Creates the controller.</summary>
    public OllamaController(
        OllamaDetector detector,
        OllamaSupervisor supervisor,
        HardwareProfiler profiler,
        OllamaJobRunner jobs,
        Func<OllamaInstaller> installerFactory,
        IHttpClientFactory httpClientFactory) {
        _detector = detector;
        _supervisor = supervisor;
        _profiler = profiler;
        _jobs = jobs;
        _installerFactory = installerFactory;
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>GET /api/localmodels/status — install state, mode, hardware, recommendations.</summary>
    [HttpGet("status")]
    public async Task<IActionResult> GetStatusAsync(CancellationToken cancellationToken) {
        // Detection and run state come from separate calls. Version is only requested when the
        // server is running, so a stopped server reports a null version.
        OllamaDetectionResult detection = await _detector.DetectAsync(cancellationToken).ConfigureAwait(false);
        bool running = await _supervisor.IsRunningAsync(cancellationToken).ConfigureAwait(false);
        string version = running ? await _supervisor.GetVersionAsync(cancellationToken).ConfigureAwait(false) : null;

        HardwareProfile hardware = await _profiler.ProbeAsync(cancellationToken).ConfigureAwait(false);
        // The matrix is loaded on each status call, and recommendations are computed from the
        // hardware that was just probed.
        RecommendationResult recommendations = OllamaModelRecommender.Recommend(hardware, OllamaModelMatrix.Load());

        // A null state file yields a null FeatureState; a state with no model yields null
        // OllamaModel and EndpointUrl.
        LocalFastPathStateFile featureState = await LocalFastPathStore.ReadAsync(cancellationToken).ConfigureAwait(false);

        // Linux install options appear only on Linux with GPU hardware but no working driver. This
        // is the same condition the install endpoint enforces for the script fallback.
        return Ok(new LocalModelsStatus {
            Installed = detection.Kind != OllamaInstallKind.NotInstalled,
            InstallKind = MapInstallKind(detection.Kind),
            Mode = detection.Mode switch {
                OllamaSupervisionMode.Supervised => "supervised",
                OllamaSupervisionMode.External => "external",
                _ => null
            },
            Running = running,
            Version = version,
            Detail = detection.Detail,
            Hardware = hardware,
            Recommendations = recommendations,
            FeatureState = featureState switch {
                null => null,
                _ => new LocalFastPathSummary {
                    Status = featureState.Status,
                    Path = featureState.Path,
                    OllamaModel = featureState.Model?.OllamaModel,
                    EndpointUrl = featureState.Model?.EndpointUrl
                }
            },
            LinuxInstallOptions = OperatingSystem.IsLinux() && hardware.GpuState == GpuDriverState.DetectedNoDriver ? BuildLinuxInstallOptions() : null
        });
    }

    /// <summary>POST /api/localmodels/install — starts the install job. The script-fallback path
    /// requires explicit consent (body.confirmScriptConsent) and is otherwise refused.</summary>
    [HttpPost("install")]
    public async Task<IActionResult> InstallAsync(
        [FromBody] LocalModelsInstallRequest request,
        CancellationToken cancellationToken) {
        // A null LinuxPath defaults to primary, and " Script-Fallback " normalizes to
        // script-fallback. An empty string stays empty rather than defaulting, so it is rejected
        // just below.
        string linuxPath = request.LinuxPath?.Trim().ToLowerInvariant() ?? PathPrimary;

        if (linuxPath is not (PathPrimary or PathScriptFallback)) {
            return BadRequest(new { error = $"Unknown linuxPath '{request.LinuxPath}'." });
        }

        // The foreign-install check runs before any path-specific check, so an install not managed
        // here is refused on both paths.
        OllamaDetectionResult detection = await _detector.DetectAsync(cancellationToken).ConfigureAwait(false);
        if (detection.Kind == OllamaInstallKind.Foreign) {
            return UnprocessableEntity(new {
                error = $"An existing Ollama install was detected ({detection.Detail}); it runs in external mode and NorvaNo will not modify it."
            });
        }

        // The script fallback passes three gates in order: consent, then Linux, then a GPU without
        // a driver. Consent comes first, so a client that has not consented always receives the
        // consent text, risks and manual command to show the user.
        if (linuxPath == PathScriptFallback) {
            if (request.ConfirmScriptConsent != true) {
                var scriptConsent = BuildScriptConsent();
                return UnprocessableEntity(new {
                    error = "The script-fallback install requires explicit consent (confirmScriptConsent: true).",
                    consentText = scriptConsent.ConsentText,
                    risks = scriptConsent.Risks,
                    manualCommand = scriptConsent.ManualCommand
                });
            }
            if (!OperatingSystem.IsLinux()) {
                return UnprocessableEntity(new { error = "The script-fallback install path is Linux-only." });
            }
            HardwareProfile hardware = await _profiler.ProbeAsync(cancellationToken).ConfigureAwait(false);
            if (hardware.GpuState != GpuDriverState.DetectedNoDriver) {
                return UnprocessableEntity(new {
                    error = "The script fallback is only offered when GPU hardware is present without a working driver; use the primary install path."
                });
            }
        }

        // The installer and the request are built before the job starts, so the closure captures
        // fixed values. A blank Version becomes null, meaning no pinned version.
        OllamaInstaller installer = _installerFactory();
        OllamaInstallRequest installRequest = new OllamaInstallRequest {
            PinnedVersion = string.IsNullOrWhiteSpace(request.Version) ? null : request.Version,
            LinuxPath = linuxPath == PathScriptFallback ? LinuxInstallPath.ScriptFallback : LinuxInstallPath.Primary
        };

        // The job is labelled with its kind and the normalized path. A false result from the
        // installer is turned into an exception, so the delegate only completes normally on
        // success.
        bool started = _jobs.TryStart("install", linuxPath, async (report, jobToken) => {
            (bool ok, string error) = await installer.InstallAsync(installRequest, delegate (OllamaInstallProgress p) {
                // The progress phase enum is reported by its name, together with the installer's
                // percent and message.
                report(p.Phase.ToString(), p.Percent, p.Message);
            }, jobToken).ConfigureAwait(false);

            if (!ok) {
                throw new InvalidOperationException(error ?? "Install failed.");
            }
        });

        // Current is read after TryStart. On conflict it is the job that blocked this one; on
        // success it is the job just started.
        if (!started) {
            return Conflict(new { error = "Another local-models job is already running.", job = _jobs.Current });
        }

        return Accepted(new { jobId = _jobs.Current.Id });
    }

    /// <summary>POST /api/localmodels/models/pull — pulls a model in the background,
    /// reporting progress from Ollama's /api/pull stream.</summary>
    [HttpPost("models/pull")]
    public async Task<IActionResult> PullModelAsync(
        [FromBody] LocalModelsPullRequest request,
        CancellationToken cancellationToken) {
        // Trimming first means a whitespace-only model id is treated the same as a missing one.
        string model = request.Model?.Trim();

        if (string.IsNullOrWhiteSpace(model)) {
            return BadRequest(new { error = "A model id (e.g. 'qwen3:8b') is required." });
        }

        // This is a check at request time only. If the server stops after this point, the pull
        // fails inside the job instead.
        bool running = await _supervisor.IsRunningAsync(cancellationToken).ConfigureAwait(false);

        if (!running) {
            return UnprocessableEntity(new { error = "The Ollama server is not running; start it before pulling models." });
        }

        // The job receives the runner's token, not the request's cancellationToken, so the pull is
        // not tied to the lifetime of the HTTP request that started it.
        bool started = _jobs.TryStart("pull", model, (report, jobToken) => StreamPullAsync(model, report, jobToken));

        if (!started) {
            return Conflict(new { error = "Another local-models job is already running.", job = _jobs.Current });
        }

        return Accepted(new { jobId = _jobs.Current.Id });
    }

    /// <summary>GET /api/localmodels/jobs/current — the in-flight or most-recent job's snapshot.</summary>
    [HttpGet("jobs/current")]
    public IActionResult GetCurrentJob() {
        // The cast to object lets ?? fall back to an anonymous value, so the response is
        // {state:"none"} before any job has existed.
        return Ok((object)_jobs.Current ?? new { state = "none" });
    }

    /// <summary>GET /api/localmodels/models — models Ollama has on disk (proxies /api/tags).</summary>
    [HttpGet("models")]
    public async Task<IActionResult> GetModelsAsync(CancellationToken cancellationToken) {
        HttpClient client = _httpClientFactory.CreateClient("Ollama");
        try {
            using HttpResponseMessage response = await client.GetAsync("/api/tags", cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) {
                // Any non-success status from Ollama is reported as 422 with the numeric code, for
                // example "returned 500".
                return UnprocessableEntity(new { error = $"The Ollama server returned {(int)response.StatusCode}." });
            }
            string json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            using JsonDocument document = JsonDocument.Parse(json);
            List<InstalledModelEntry> list = new List<InstalledModelEntry>();
            // A missing or non-array models property yields an empty list rather than an error.
            if (document.RootElement.TryGetProperty("models", out JsonElement models) && models.ValueKind == JsonValueKind.Array) {
                foreach (JsonElement item in models.EnumerateArray()) {
                    // Entries without a name are skipped. A non-numeric size becomes 0, and
                    // modified_at is passed through as the raw string.
                    string name = item.TryGetProperty("name", out JsonElement nameElement) ? nameElement.GetString() : null;
                    if (!string.IsNullOrEmpty(name)) {
                        list.Add(new InstalledModelEntry {
                            Name = name,
                            SizeBytes = item.TryGetProperty("size", out JsonElement size) && size.ValueKind == JsonValueKind.Number ? size.GetInt64() : 0L,
                            ModifiedAt = item.TryGetProperty("modified_at", out JsonElement modifiedAt) ? modifiedAt.GetString() : null
                        });
                    }
                }
            }
            return Ok(new { models = list });
        } catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) {
            return UnprocessableEntity(new { error = $"The Ollama server is unreachable: {ex.Message}" });
        }
    }

    /// <summary>POST /api/localmodels/start</summary>
    [HttpPost("start")]
    public async Task<IActionResult> StartAsync(CancellationToken cancellationToken) {
        // A null mode means nothing is installed, which is the only case answered with 422.
        OllamaSupervisionMode? mode = await _supervisor.GetModeAsync(cancellationToken).ConfigureAwait(false);

        if (!mode.HasValue) {
            return UnprocessableEntity(new LocalModelsOperationResult {
                Success = false,
                Error = "Ollama is not installed."
            });
        }

        // External installs get 200 with Success false, so clients must check Success as well as
        // the status code.
        if (mode == OllamaSupervisionMode.External) {
            return Ok(ExternalNoOpResult());
        }

        (bool ok, string error) = await _supervisor.StartAsync(null, cancellationToken).ConfigureAwait(false);

        // Success mirrors the supervisor's result, and any error it returned is passed through
        // unchanged.
        return Ok(new LocalModelsOperationResult {
            Success = ok,
            Mode = "supervised",
            Message = ok ? "Ollama server started." : null,
            Error = error
        });
    }

    /// <summary>POST /api/localmodels/stop</summary>
    [HttpPost("stop")]
    public async Task<IActionResult> StopAsync(CancellationToken cancellationToken) {
        OllamaSupervisionMode? mode = await _supervisor.GetModeAsync(cancellationToken).ConfigureAwait(false);

        if (!mode.HasValue) {
            return UnprocessableEntity(new LocalModelsOperationResult {
                Success = false,
                Error = "Ollama is not installed."
            });
        }

        if (mode == OllamaSupervisionMode.External) {
            return Ok(ExternalNoOpResult());
        }

        // The stop result is not inspected; once the call returns without throwing, the response
        // reports success.
        await _supervisor.StopAsync(null, cancellationToken).ConfigureAwait(false);

        return Ok(new LocalModelsOperationResult {
            Success = true,
            Mode = "supervised",
            Message = "Ollama server stopped."
        });
    }

    /// <summary>Streams Ollama's /api/pull, reporting status/percent progress.</summary>
    private async Task StreamPullAsync(string model, Action<string, int, string> report, CancellationToken ct) {
        HttpClient client = _httpClientFactory.CreateClient("Ollama");
        using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "/api/pull") {
            Content = JsonContent.Create(new {
                model = model,
                stream = true
            })
        };

        using HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

        // A non-success status throws HttpRequestException out of the job before any progress is
        // reported.
        response.EnsureSuccessStatusCode();

        // Because headers were read without buffering the body, lines can be consumed as Ollama
        // writes them.
        await using Stream stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using StreamReader reader = new StreamReader(stream);

        // Each non-blank line is parsed as one JSON object. ReadLineAsync returns null at end of
        // stream, which ends the loop and the job normally.
        while (true) {
            string line = await reader.ReadLineAsync(ct).ConfigureAwait(false);

            if (line == null) {
                break;
            }

            if (string.IsNullOrWhiteSpace(line)) {
                continue;
            }

            using JsonDocument document = JsonDocument.Parse(line);
            JsonElement root = document.RootElement;

            // An error object in the stream aborts the pull by throwing, even after earlier
            // progress lines.
            if (root.TryGetProperty("error", out JsonElement error)) {
                throw new InvalidOperationException(error.GetString() ?? "Model pull failed.");
            }

            string status = root.TryGetProperty("status", out JsonElement statusElement) ? statusElement.GetString() : null;
            // The value stays -1 when a line lacks numeric total and completed, or when total is
            // 0; status-only lines report that way.
            int percent = -1;

            if (root.TryGetProperty("total", out JsonElement total) && root.TryGetProperty("completed", out JsonElement completed) && total.ValueKind == JsonValueKind.Number && completed.ValueKind == JsonValueKind.Number && total.GetInt64() > 0L) {
                // The arithmetic is done in long to avoid overflow on large byte counts, and
                // integer division truncates. For example, completed 250 and total 1000 give 25,
                // and 999 of 1000 gives 99.
                percent = (int)(completed.GetInt64() * 100L / total.GetInt64());
            }

            report("Pull", percent, status);
        }
    }

    /// <summary>
    /// Shared by start and stop so both answer external installs identically.
    /// </summary>
    private static LocalModelsOperationResult ExternalNoOpResult() {
        return new LocalModelsOperationResult {
            Success = false,
            Mode = "external",
            Message = "Ollama runs in external mode; NorvaNo does not manage its lifecycle."
        };
    }

    /// <summary>
    /// Any kind other than the two named ones, including NotInstalled, maps to "none".
    /// </summary>
    private static string MapInstallKind(OllamaInstallKind kind) {
        return kind switch {
            OllamaInstallKind.NorvaNoManaged => "norvano-managed",
            OllamaInstallKind.Foreign => "foreign",

            _ => "none"
        };
    }

    private LinuxInstallOptions BuildLinuxInstallOptions() {
        return new LinuxInstallOptions {
            Paths = [
                PathPrimary, PathScriptFallback
            ],
            ScriptConsent = BuildScriptConsent()
        };
    }

    private ScriptConsent BuildScriptConsent() {
        // The file lives in the detector's data directory under downloads. Here it is only used to
        // build the manual command shown to the user.
        string scriptPath = Path.Combine(_detector.DataDirectory, "downloads", "ollama-install.sh");

        return new ScriptConsent {
            ConsentText = "This installs Ollama using the official install script with administrator privileges (via pkexec). The script may add apt/dnf package repositories, install NVIDIA CUDA or AMD ROCm GPU drivers, build kernel modules with dkms, and may require a reboot to activate the drivers.",
            Risks = LinuxOllamaScriptFallback.ConsentRisks,
            ManualCommand = LinuxOllamaScriptFallback.BuildManualCommand(scriptPath)
        };
    }
}
