/*
 * Starts the NorvaNo.Walkthrough executable from the test output folder with a definition path and
 * a result path, and HOME and NORVANO_DATA_DIR set to a scratch folder. The three cases are a
 * missing file, JSON cut off mid-array, and a valid definition with no steps. Each must end with
 * exit code 1, the common "Could not read" message, a case-specific text on stderr, and no result
 * file.
 */
using System.Diagnostics;

namespace NorvaNo.Tests.Walkthrough;

/// <summary>
/// Runs the built helper (copied beside the tests) the way WalkthroughLauncher starts it.
/// </summary>
public sealed class WalkthroughProgramTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("norvano-walkthrough-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Theory]
    [InlineData(null, "definition.json")]
    [InlineData("{\"id\": \"x\", \"steps\": [", "LineNumber")]
    [InlineData("{\"id\": \"x\", \"title\": \"T\", \"steps\": []}", "Walkthrough 'x' has no steps.")]
    public async Task MissingOrMalformedDefinitionEndsWithTheError(string? definitionJson, string error)
    {
        var definitionPath = Path.Combine(_dir, "definition.json");
        var resultPath = Path.Combine(_dir, "result.json");
        // A null case leaves the file absent, which is why that case expects the file name in the
        // error.
        if (definitionJson is not null)
            File.WriteAllText(definitionPath, definitionJson);

        var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "NorvaNo.Walkthrough"))
        {
            RedirectStandardError = true,
            ArgumentList = { "--definition", definitionPath, "--result", resultPath },
            Environment = { ["HOME"] = _dir, ["NORVANO_DATA_DIR"] = _dir },
        };
        using Process process = Process.Start(startInfo)!;
        // Standard error is drained before waiting for exit, so a full pipe cannot stall the
        // process.
        string stderr = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();

        Assert.Equal(1, process.ExitCode);
        Assert.Contains("Could not read the walkthrough definition", stderr);
        Assert.Contains(error, stderr);
        Assert.False(File.Exists(resultPath));
    }
}
