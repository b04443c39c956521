using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using Avalonia.VisualTree;
using NorvaNo.SetupWizard;
using NorvaNo.SetupWizard.ViewModels;
using NorvaNo.SetupWizard.Views;

namespace NorvaNo.Tests.SetupWizard;

/// <summary>
/// Opens the real wizard window over its view model on Avalonia's headless platform.
/// </summary>
public sealed class WizardWindowTests : IDisposable
{
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(App));

    private readonly string _dir = Directory.CreateTempSubdirectory("norvano-wizard-window-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task TheWindowOpensOnWelcomeWithThePhaseRailAndStartSetupShowsTheAgents()
    {
        await Session.Dispatch(() =>
        {
            var window = new MainWindow { DataContext = new WizardViewModel(Path.Combine(_dir, "data")) };
            window.Show();

            Assert.Contains("Phase 1 of 4 · Choose", Texts(window));
            Assert.Contains("Step 1 of 9 · Begin setup", Texts(window));
            Assert.Equal(["Choose", "Connect", "Model", "Launch"], window.GetVisualDescendants().OfType<TextBlock>()
                .Where(t => t.Classes.Contains("lz-phase-label")).Select(t => t.Text));

            window.GetVisualDescendants().OfType<Button>().Single(b => (b.Content as string) == "Start setup").Command!.Execute(null);
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();

            Assert.Contains("Choose the agents NorvaNo will govern.", Texts(window));
            Assert.Contains("OpenClaw", Texts(window));
            Assert.Contains("Hermes", Texts(window));
        }, CancellationToken.None);
    }

    private static List<string?> Texts(Window window) =>
        window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
}
