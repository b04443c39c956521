using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.LocalModels;

/// <summary>
/// Whether a discrete GPU was detected and whether a LLM backend can actually drive it.
/// A card can be physically present and still unusable — an AMD card with a broken or
/// absent ROCm runtime is detected but not <see cref="Working"/>.
/// </summary>
public enum GpuDriverState
{
    /// <summary>No discrete GPU detected.</summary>
    None,

    /// <summary>A discrete GPU is present but its driver/compute runtime is absent or broken.</summary>
    DetectedNoDriver,

    /// <summary>A discrete GPU is present and its compute runtime responded.</summary>
    Working,

    /// <summary>The GPU probe itself failed, so nothing is known about the GPU.</summary>
    Unknown
}

/// <summary>
/// Read-only snapshot of the machine's physical capability, feeding the captain's
/// launch-time model decision (see installers/NorvaNo.Setup.ps1 New-ZeroConfig
/// heredoc).
///
/// Owned here — the setup command reports it once at steps[0].hardware and every
/// downstream consumer (model decisions, fit/quant checks, the desktop UI)
/// reads it back rather than re-probing.
/// </summary>
public sealed record HardwareProfile
{
    /// <summary>Installed physical RAM. Null when the platform probe failed.</summary>
    [JsonPropertyName("total_ram_bytes")] public long? TotalRamBytes { get; init; }

    /// <summary>RAM that can be allocated right now — free physical memory, plus the
    /// swap the OS can grow into on Windows.</summary>
    [JsonPropertyName("available_ram_bytes")] public long? AvailableRamBytes { get; init; }

    /// <summary>
    /// Logical processors, so hyperthreads count: 8 cores with SMT report 16.
    /// </summary>
    [JsonPropertyName("logical_cpu_count")] public int LogicalCpuCount { get; init; }

    /// <summary>"arm64" or "x86_64" per the .NET RuntimeInformation convention.</summary>
    [JsonPropertyName("cpu_architecture")] public string CpuArchitecture { get; init; } = "";

    /// <summary>
    /// Serialized by System.Text.Json as the enum's integer (None 0, DetectedNoDriver 1, Working
    /// 2), because no string converter is attached; reordering the members changes the stored
    /// values.
    /// </summary>
    [JsonPropertyName("gpu_state")] public GpuDriverState GpuState { get; init; }

    /// <summary>"NVIDIA" or "AMD". Null when <see cref="GpuState"/> is
    /// <see cref="GpuDriverState.None"/>.</summary>
    [JsonPropertyName("gpu_vendor")] public string? GpuVendor { get; init; }

    /// <summary>The adapter's own name, e.g. "NVIDIA GeForce RTX 4090". Null when unknown.</summary>
    [JsonPropertyName("gpu_name")] public string? GpuName { get; init; }

    /// <summary>Dedicated VRAM. Null when the platform does not expose it.

    /// nvidia-smi for NVIDIA, dxdiag on Windows AMD. Null on macOS, where there is
    /// no discrete GPU at all, and on AMD/Linux.</summary>
    [JsonPropertyName("vram_bytes")] public long? VramBytes { get; init; }

    /// <summary>True on macOS running on arm64 — unified memory, GPU-resident compute.</summary>
    [JsonPropertyName("is_apple_silicon")] public bool IsAppleSilicon { get; init; }

    /// <summary>True only when <see cref="GpuState"/> is <see cref="GpuDriverState.Working"/> —
    /// mirrors its NEXT_ACTION_PATH_ROCM_WORKING constant, completed here.
    /// Implies nothing about Ollama's backend selection: Ollama's ROCm runner is
    /// still gated on a compiled gfx-target allowlist and can fall back to Vulkan
    /// or CPU regardless — that decision lives in Ollama, not here.</summary>
    [JsonPropertyName("rocm_working")] public bool RocmWorking { get; init; }

    /// <summary>One entry per probe path that fell through to "unknown", so a support
    /// bundle shows exactly which field is unreliable and why.</summary>
    [JsonPropertyName("probe_notes")] public IReadOnlyList<string> ProbeNotes { get; init; } = [];
}
