using System.Text.Json;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.SetupWizard.ViewModels;
using NorvaNo.Tests.BootstrapCore;

namespace NorvaNo.Tests.SetupWizard;

/// <summary>
/// Walks the wizard's first five steps through WizardViewModel's own Next and Back commands, as
/// the window's buttons do, and reads what the steps write into the chosen data folder.
/// </summary>
[Collection(ProcessWideCollection.Name)]
public sealed class WizardStepsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("norvano-wizard-").FullName;
    private readonly string? _savedDataDir = Environment.GetEnvironmentVariable("NORVANO_DATA_DIR");

    public void Dispose()
    {
        // The integrations step points NORVANO_DATA_DIR at the chosen folder.
        Environment.SetEnvironmentVariable("NORVANO_DATA_DIR", _savedDataDir);
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task BothAgentsWithHermesAsDefaultSurviveBack()
    {
        var wizard = await WizardAtStep(1, Path.Combine(_dir, "data"));
        wizard.SelectAgentStep.InstallBoth = true;
        wizard.SelectAgentStep.SelectAgentCommand.Execute("hermes");

        await wizard.NextCommand.ExecuteAsync(null);
        Assert.Equal(2, wizard.CurrentStepIndex);
        wizard.PreviousCommand.Execute(null);

        Assert.Same(wizard.SelectAgentStep, wizard.CurrentStep);
        Assert.Equal(["hermes", "openclaw"], wizard.SelectedAgentIds);
    }

    [Theory]
    [InlineData("short-pass", "8443", "at least 12 characters")]
    [InlineData("a long enough passphrase", "5100", "not 5100")]
    [InlineData("a long enough passphrase", "8443", null)]
    public async Task ServerModeRefusesAShortPasswordAndPort5100AndWritesTheNetworkModeOtherwise(string password, string port, string? error)
    {
        var data = Path.Combine(_dir, "data");
        var wizard = await WizardAtStep(3, data);
        wizard.AccessModeStep.IsServerMode = true;
        wizard.AccessModeStep.Username = "admin@example.org";
        wizard.AccessModeStep.Password = password;
        wizard.AccessModeStep.ConfirmPassword = password;
        wizard.AccessModeStep.PublicPortText = port;

        await wizard.NextCommand.ExecuteAsync(null);

        if (error is null)
        {
            Assert.Null(wizard.ErrorMessage);
            Assert.Equal(4, wizard.CurrentStepIndex);
            Assert.Equal(new NetworkModeRecord(GatewayNetworkMode.Server, 8443), NetworkModeFile.Read(data));
        }
        else
        {
            Assert.Contains(error, wizard.ErrorMessage);
            Assert.Equal(3, wizard.CurrentStepIndex);
            Assert.False(File.Exists(NetworkModeFile.GetPath(data)));
        }
    }

    [Fact]
    public async Task AnUnwritableDataFolderIsRefusedWithItsMessage()
    {
        var file = Path.Combine(_dir, "a-file");
        File.WriteAllText(file, "");
        var wizard = await WizardAtStep(3, Path.Combine(file, "data"));

        await wizard.NextCommand.ExecuteAsync(null);

        Assert.Equal(3, wizard.CurrentStepIndex);
        Assert.StartsWith("Couldn't save your choice: ", wizard.AccessModeStep.SaveError);
    }

    [Fact]
    public async Task TwoSelectedIntegrationsAreSavedInTheChosenDataFolderAndNoneSkips()
    {
        var wizard = await WizardAtStep(2, Path.Combine(_dir, "default"));
        var chosen = Path.Combine(_dir, "chosen");
        wizard.Steps.OfType<SetupStepViewModel>().Single().DataDirectoryPath = chosen;
        await wizard.NextCommand.ExecuteAsync(null);
        await wizard.NextCommand.ExecuteAsync(null); // local only
        Assert.Equal(NetworkModeFile.Read(chosen).Mode, GatewayNetworkMode.LocalOnly);
        Assert.True(File.Exists(NetworkModeFile.GetPath(chosen)));

        var integrations = (SelectIntegrationsStepViewModel)wizard.CurrentStep;
        Assert.Equal("Skip for now", wizard.NextButtonText);
        Assert.Equal(["agentmail", "memory"], integrations.Integrations.Select(i => i.CatalogId));
        foreach (var item in integrations.Integrations)
            item.IsSelected = true;
        Assert.Equal("Continue with 2", wizard.NextButtonText);
        await wizard.NextCommand.ExecuteAsync(null);

        Assert.Equal(5, wizard.CurrentStepIndex);
        using var saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(chosen, "selected-integrations.json")));
        Assert.Equal(
            ["agentmail", "memory"],
            saved.RootElement.GetProperty("integrations").EnumerateArray().Select(i => i.GetProperty("catalog_id").GetString()));
    }

    /// <summary>A wizard on the given step; the install step's deploy is not started.</summary>
    private static async Task<WizardViewModel> WizardAtStep(int stepIndex, string dataDir)
    {
        var wizard = new WizardViewModel(dataDir) { DeployStarter = _ => Task.CompletedTask };
        while (wizard.CurrentStepIndex < stepIndex)
            await wizard.NextCommand.ExecuteAsync(null);
        return wizard;
    }
}
