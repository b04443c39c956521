/*
 * Runs the real detectors against this machine, so the test passes only where node, dotnet and git
 * are installed and can be found.
 */
using NorvaNo.Bootstrap.Core.Prerequisites;

namespace NorvaNo.Tests.BootstrapCore.Prerequisites;

public sealed class PrerequisiteDetectorTests
{
    [Fact]
    public async Task Reports_node_dotnet_and_git_on_this_machine()
    {
        var node = await PrerequisiteDetector.DetectNodeAsync();
        var dotnet = await PrerequisiteDetector.DetectDotNetAsync();
        var git = await PrerequisiteDetector.DetectGitAsync();

        // Each tool's name is the assertion message, so a failure says which tool was missing.
        Assert.All(new[] { node, dotnet, git }, status =>
        {
            Assert.True(status.IsInstalled, status.Name);
            Assert.True(File.Exists(status.BinaryPath), status.Name);
            Assert.False(string.IsNullOrWhiteSpace(status.Version), status.Name);
        });
        Assert.True(dotnet.MeetsMinimumVersion);
    }
}
