using NorvaNo.Bootstrap.Core.LocalModels;

namespace NorvaNo.Tests.BootstrapCore;

public class OllamaModelRecommenderTests
{
    [Fact]
    public async Task Recommends_a_matrix_model_for_this_machines_probed_hardware()
    {
        var profile = await new HardwareProfiler().ProbeAsync(CancellationToken.None);
        var matrix = OllamaModelMatrix.Load();

        var result = OllamaModelRecommender.Recommend(profile, matrix);

        Assert.True(profile.TotalRamBytes > 0);
        Assert.Equal(System.Environment.ProcessorCount, profile.LogicalCpuCount);
        Assert.Equal(RecommendationResult.VerdictOk, result.Verdict);
        Assert.Contains(result.Recommended!, matrix);
        Assert.True(result.Models.Single(m => m.Model.Id == result.Recommended!.Id).Fits);
    }

    [Theory]
    // A working 24 GiB NVIDIA card takes the GPU path to the top tier.
    [InlineData(GpuDriverState.Working, 64L, "gpu", "qwen3:32b")]
    // The same card without a working driver falls back to the CPU path (highest tier, smaller download).
    [InlineData(GpuDriverState.DetectedNoDriver, 64L, "cpu", "gemma3:12b")]
    // Unknown RAM recommends nothing on the CPU path.
    [InlineData(GpuDriverState.Unknown, null, "cpu", null)]
    public void Gpu_state_and_ram_choose_path_and_model(GpuDriverState state, long? ramGiB, string path, string? expected)
    {
        var profile = new HardwareProfile
        {
            TotalRamBytes = ramGiB * 1024 * 1024 * 1024,
            LogicalCpuCount = 8,
            GpuState = state,
            GpuVendor = "NVIDIA",
            VramBytes = 24L * 1024 * 1024 * 1024,
        };

        var result = OllamaModelRecommender.Recommend(profile, OllamaModelMatrix.Load());

        Assert.Equal(path, result.ComputePath);
        Assert.Equal(expected, result.Recommended?.Id);
    }
}
