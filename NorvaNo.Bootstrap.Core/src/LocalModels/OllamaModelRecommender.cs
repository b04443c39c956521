using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.LocalModels;

/// <summary>
/// The <c>OLLAMA_*</c> concurrency and queue settings the bootstrapper derives for its Ollama
/// substrate from the selected model and compute path.
/// </summary>
public sealed record ServerResourceSettings
{
    /// <summary>
    /// <c>OLLAMA_MAX_LOADED_MODELS</c> — models held in memory at a time; one by default, two for a
    /// high-tier model on a GPU path with ample memory.
    /// </summary>
    [JsonPropertyName("max_loaded_models")]
    public int MaxLoadedModels { get; init; } = 1;

    /// <summary>
    /// <c>OLLAMA_NUM_PARALLEL</c> — concurrent requests served per loaded model, sized from the model
    /// tier and, on the CPU path, capped by the logical CPU count.
    /// </summary>
    [JsonPropertyName("num_parallel")]
    public int NumParallel { get; init; } = 1;

    /// <summary>
    /// <c>OLLAMA_MAX_QUEUE</c> — engine queue depth past which new requests are rejected.
    /// </summary>
    [JsonPropertyName("max_queue")]
    public int MaxQueue { get; init; } = 128;
}

/// <summary>
/// A single matrix entry annotated with whether this machine satisfies its requirements.
/// </summary>
public sealed record ModelRecommendation
{
    /// <summary>The matrix entry.</summary>
    [JsonPropertyName("model")]
    public required OllamaModelMatrixEntry Model { get; init; }

    /// <summary>
    /// Whether this machine satisfies the entry's requirements on the evaluated compute path
    /// (VRAM and system RAM for <c>gpu</c>; CPU viability and CPU-inference RAM for <c>cpu</c>).
    /// Entries that do not fit carry a <see cref="Reason"/> and are never selected.
    /// </summary>
    [JsonPropertyName("fits")]
    public bool Fits { get; init; }

    /// <summary>The requirement this machine does not meet; null when <see cref="Fits"/> is true.</summary>
    [JsonPropertyName("reason")]
    public string? Reason { get; init; }
}

/// <summary>
/// The bootstrapper's hardware-fit recommendation over the bundled matrix: the per-model fit on the
/// selected compute path, the recommended model, an explicit <see cref="Verdict"/>, and the derived
/// <see cref="ServerResourceSettings"/>.
/// </summary>
public sealed record RecommendationResult
{
    /// <summary><see cref="Verdict"/> when the machine is feasible for at least one entry.</summary>
    public const string VerdictOk = "ok";

    /// <summary><see cref="Verdict"/> when no entry fits on either path.</summary>
    public const string VerdictInsufficient = "insufficient";

    /// <summary>
    /// <see cref="VerdictOk"/> when a feasible entry exists on the selected path; <see cref="VerdictInsufficient"/>
    /// when none is.
    /// </summary>
    [JsonPropertyName("verdict")]
    public required string Verdict { get; init; }

    /// <summary>The selected path: <c>gpu</c> when a feasible GPU path exists, else <c>cpu</c>.</summary>
    [JsonPropertyName("compute_path")]
    public required string ComputePath { get; init; }

    /// <summary>The highest-tier entry feasible on <see cref="ComputePath"/>; null when <see cref="Verdict"/> is <see cref="VerdictInsufficient"/>.</summary>
    [JsonPropertyName("recommended")]
    public OllamaModelMatrixEntry? Recommended { get; init; }

    /// <summary>Every matrix entry with its fit verdict on this machine, matrix order preserved.</summary>
    [JsonPropertyName("models")]
    public IReadOnlyList<ModelRecommendation> Models { get; init; } = [];

    /// <summary>Why no entry fits; null when <see cref="Verdict"/> is <see cref="VerdictOk"/>.</summary>
    [JsonPropertyName("insufficient_reason")]
    public string? InsufficientReason { get; init; }

    /// <summary>Server resource settings derived for the recommendation (defaults when insufficient).</summary>
    [JsonPropertyName("server_settings")]
    public required ServerResourceSettings ServerSettings { get; init; }
}

/// <summary>
/// The bootstrapper's hardware-fit recommendation over the bundled matrix. Path selection evaluates
/// <c>gpu</c> first and falls back to <c>cpu</c>. Within a path, <b>entry selection is highest tier,
/// tie-broken by smallest download</b>
/// (<see cref="Evaluate(HardwareProfile, IReadOnlyList{OllamaModelMatrixEntry}, string)"/>). The GPU
/// path checks the reported VRAM and system RAM; the CPU path checks CPU viability and the
/// CPU-inference RAM requirement against the total system RAM.
/// </summary>
public static class OllamaModelRecommender
{
    private const long TwentyGiB = 20L * 1024 * 1024 * 1024;
    private const long ThirtyTwoGiB = 32L * 1024 * 1024 * 1024;

    // Vendors with a local inference GPU path in this catalog; any other vendor is treated as CPU only.
    private static readonly string[] GpuCapableVendors = ["nvidia", "amd", "apple"];

    /// <summary>
    /// Evaluates the matrix for <paramref name="profile"/>: the GPU path first when a working GPU of a
    /// supported vendor with reported VRAM is present, else the CPU path. Within that path the highest-tier
    /// entry the machine satisfies is recommended, tie-broken by the smallest download. No qualifying
    /// entry yields the <c>insufficient</c> verdict with a
    /// <see cref="RecommendationResult.InsufficientReason"/>; no infeasible model is ever recommended.
    /// </summary>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="profile"/> or <paramref name="matrix"/> is null.</exception>
    public static RecommendationResult Recommend(HardwareProfile profile, IReadOnlyList<OllamaModelMatrixEntry> matrix)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(matrix);

        // A GPU is considered only with a working driver, reported VRAM and a supported vendor.
        var witnessedGpu = profile.GpuState == GpuDriverState.Working
            && profile.VramBytes is > 0
            && profile.GpuVendor is not null
            && GpuCapableVendors.Contains(profile.GpuVendor, StringComparer.OrdinalIgnoreCase);

        // GPU is primary when it yields a feasible model; CPU is the fallback.
        if (witnessedGpu)
        {
            // The GPU result is used only when it recommends something. Otherwise the CPU result
            // is returned even if it is also insufficient, so an insufficient result always
            // reports compute_path "cpu".
            var gpu = Evaluate(profile, matrix, "gpu");
            if (gpu.Verdict == RecommendationResult.VerdictOk)
            {
                return gpu;
            }
        }

        return Evaluate(profile, matrix, "cpu");
    }

    private static RecommendationResult Evaluate(HardwareProfile profile, IReadOnlyList<OllamaModelMatrixEntry> matrix, string computePath)
    {
        var models = new List<ModelRecommendation>(matrix.Count);
        foreach (var model in matrix)
        {
            // Any path string other than "gpu" is evaluated as the CPU path.
            var reason = computePath == "gpu"
                ? WhyGpuUnfit(profile, model)
                : WhyCpuUnfit(profile, model);
            // Every entry is kept, fitting or not, in matrix order, so the caller can show why
            // each one was rejected.
            models.Add(new ModelRecommendation { Model = model, Fits = reason is null, Reason = reason });
        }

        // Entry selection: highest tier, tie-broken by smallest download — among equal-tier entries
        // the smaller download wins.
        var best = models.Where(f => f.Fits).Select(f => f.Model)
            .OrderByDescending(m => m.Tier).ThenBy(m => m.ApproxDownloadBytes).FirstOrDefault();

        return new RecommendationResult
        {
            Verdict = best is null ? RecommendationResult.VerdictInsufficient : RecommendationResult.VerdictOk,
            ComputePath = computePath,
            Recommended = best,
            Models = models,
            InsufficientReason = best is null ? BuildInsufficientReason(profile, matrix) : null,
            ServerSettings = DeriveServerSettings(profile, best, computePath),
        };
    }

    // GPU path: the model's VRAM requirement against the reported VRAM, then its system-RAM
    // requirement against the installed RAM when that is known.
    private static string? WhyGpuUnfit(HardwareProfile profile, OllamaModelMatrixEntry model)
    {
        if (profile.VramBytes is not { } vramBytes)
        {
            return "GPU VRAM could not be determined.";
        }

        if (model.MinVramBytes > vramBytes)
        {
            return $"Needs {FormatGiB(model.MinVramBytes)} of GPU memory; {FormatGiB(vramBytes)} available.";
        }

        // On the GPU path, unknown RAM does not disqualify a model; only a known shortfall does.
        // The CPU path instead rejects every entry when RAM is unknown.
        if (profile.TotalRamBytes is { } ramBytes && model.MinRamBytes > ramBytes)
        {
            return $"Needs {FormatGiB(model.MinRamBytes)} of system RAM; {FormatGiB(ramBytes)} installed.";
        }

        return null;
    }

    // CPU path: viability (cpu_capable) plus the CPU-inference RAM requirement against the installed RAM.
    private static string? WhyCpuUnfit(HardwareProfile profile, OllamaModelMatrixEntry model)
    {
        // Checked before RAM, so an entry that is not CPU-capable always reports this reason,
        // whatever the memory.
        if (!model.CpuCapable)
        {
            return "Not viable on CPU; requires a supported GPU.";
        }

        if (profile.TotalRamBytes is not { } ramBytes)
        {
            return "Total system RAM could not be determined.";
        }

        if (model.CpuMinRamBytes > ramBytes)
        {
            return $"Needs {FormatGiB(model.CpuMinRamBytes)} of system RAM for CPU inference; {FormatGiB(ramBytes)} installed.";
        }

        return null;
    }

    // Insufficiency is reported against the smallest CPU-inference RAM requirement among CPU-capable entries.
    private static string BuildInsufficientReason(HardwareProfile profile, IReadOnlyList<OllamaModelMatrixEntry> matrix)
    {
        if (profile.TotalRamBytes is not { } ramBytes)
        {
            return "Total system RAM could not be determined, so no local model can be recommended.";
        }

        // The reported figure is the lowest CPU RAM requirement, because on the CPU path that is
        // the least this machine would need. With no CPU-capable entries the set is empty and the
        // figure falls back to 0.
        var binding = matrix
            .Where(m => m.CpuCapable)
            .Select(m => m.CpuMinRamBytes)
            .DefaultIfEmpty(0L)
            .Min();

        return $"Local models require at least {FormatGiB(binding)} of system RAM for CPU " +
            $"inference; this machine reports {FormatGiB(ramBytes)}.";
    }

    // Two models are held in memory only for a tier 3+ model on a GPU path with at least 20 GiB of
    // VRAM (or Apple Silicon with at least 32 GiB of unified memory). Parallelism follows the tier
    // (4, 2, 1) and on the CPU path is capped at a quarter of the logical CPUs, between 1 and 2.
    // The queue depth is the default.
    private static ServerResourceSettings DeriveServerSettings(HardwareProfile profile, OllamaModelMatrixEntry? recommended, string computePath)
    {
        // Insufficient results get the defaults: one model, one parallel request, queue of 128.
        if (recommended is null)
        {
            return new ServerResourceSettings();
        }

        // VramBytes and TotalRamBytes are nullable, and a lifted comparison against null is false.
        // An unknown size therefore never unlocks the second loaded model. On Apple Silicon,
        // unified system RAM stands in for VRAM, e.g. 32 GiB RAM qualifies even with little
        // reported VRAM.
        var gpuWithVram = computePath == "gpu"
            && (profile.VramBytes >= TwentyGiB || (profile.IsAppleSilicon && profile.TotalRamBytes >= ThirtyTwoGiB));

        var maxLoadedModels = recommended.Tier >= 3 && gpuWithVram ? 2 : 1;

        // Example: tier 3 or higher gives 4, tier 2 gives 2, and tier 1 or a tier below 1 gives 1.
        var numParallel = recommended.Tier switch
        {
            >= 3 => 4,
            2 => 2,
            _ => 1,
        };

        if (computePath == "cpu")
        {
            // The cap is a quarter of the logical CPUs, clamped to between 1 and 2. Examples: 16
            // CPUs give 4, capped to 2; 6 CPUs give 1; 2 CPUs give 0, raised to 1. A tier 3 model
            // on 16 CPUs therefore runs 2 in parallel, not 4.
            var cpuCap = Math.Max(1, Math.Min(2, profile.LogicalCpuCount / 4));
            numParallel = Math.Min(numParallel, cpuCap);
        }

        return new ServerResourceSettings
        {
            MaxLoadedModels = maxLoadedModels,
            NumParallel = numParallel,
            MaxQueue = 128,
        };
    }

    private static string FormatGiB(long bytes)
    {
        // Divides by 2^30, so the output is binary GiB, matching the TwentyGiB and ThirtyTwoGiB
        // constants.
        var gib = bytes / 1_073_741_824.0;

        // Whole values print without a decimal, e.g. 8 GiB is "8 GiB". Other values keep at most
        // one rounded decimal, e.g. 1.5 GiB is "1.5 GiB" and 1.26 GiB is "1.3 GiB".
        return gib == Math.Floor(gib) ? $"{(long)gib} GiB" : $"{gib:0.#} GiB";
    }
}
