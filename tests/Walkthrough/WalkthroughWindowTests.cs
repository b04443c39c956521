/*
 * Runs the real walkthrough window and view model on a single headless Avalonia session started
 * for App, shared by every test through a static field. Each test runs its UI steps inside
 * Session.Dispatch, builds the view model and window through Open, and presses buttons by running
 * their Command. Only after the dispatch returns is result.json read with the source-generated
 * JSON context. The shared definition has three steps: a link only, a required text input, and an
 * optional secret input.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.VisualTree;
using NorvaNo.Bootstrap.Core.Walkthroughs;
using NorvaNo.Walkthrough;
using NorvaNo.Walkthrough.ViewModels;
using NorvaNo.Walkthrough.Views;

namespace NorvaNo.Tests.Walkthrough;

/// <summary>
/// Drives the real walkthrough window and view model on Avalonia's headless platform, and reads
/// the result file as WalkthroughLauncher does.
/// </summary>
public sealed class WalkthroughWindowTests : IDisposable
{
    /// <summary>
    /// Static, so the class starts one headless session and every test dispatches onto it.
    /// </summary>
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(App));

    /// <summary>
    /// The order matters: the link step has no input, the required input disables Next while empty,
    /// and the secret step comes last, so Next reads Finish there.
    /// </summary>
    private static readonly WalkthroughDefinition Definition = new()
    {
        Id = "demo",
        Title = "Connect Demo",
        Subtitle = "Three steps",
        Steps =
        [
            new() { Id = "open", Title = "Open the console", Link = new() { Url = "https://example.com/", Label = "Open" } },
            new() { Id = "id", Title = "Client id", Input = new() { Key = "client_id", Label = "Client id", Kind = "text", Required = true } },
            new() { Id = "secret", Title = "Client secret", Input = new() { Key = "client_secret", Label = "Secret", Kind = "secret" } },
        ],
    };

    private readonly string _dir = Directory.CreateTempSubdirectory("norvano-walkthrough-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task FinishWritesCompletedWithTheValuesTyped()
    {
        var resultPath = Path.Combine(_dir, "result.json");
        await Session.Dispatch(() =>
        {
            var (window, vm) = Open(resultPath);
            Button next = ButtonWith(window, "Next");

            // The first step has only a link, so Next moves on at once.
            next.Command!.Execute(null);
            Assert.False(next.IsEnabled); // the required input is still empty
            Input(window).Text = "client-1";
            Assert.True(next.IsEnabled);
            next.Command.Execute(null);

            // Input uses Single, so each step must show exactly one TextBox; this is the secret
            // step's box.
            TextBox secret = Input(window);
            Assert.False(secret.RevealPassword);
            Assert.Equal('•', secret.PasswordChar);
            secret.Text = "s3cret";
            // On the last step the same button is labelled Finish.
            Assert.Equal("Finish", next.Content);
            next.Command.Execute(null);
            Assert.False(window.IsVisible);
        }, CancellationToken.None);

        WalkthroughResult result = ReadResult(resultPath);
        Assert.Equal("completed", result.Status);
        Assert.Equal(new Dictionary<string, string> { ["client_id"] = "client-1", ["client_secret"] = "s3cret" }, result.Values);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task CancelOrClosingTheWindowWritesCancelled(bool viaCancelButton)
    {
        var resultPath = Path.Combine(_dir, "result.json");
        await Session.Dispatch(() =>
        {
            var (window, _) = Open(resultPath);
            if (viaCancelButton)
                ButtonWith(window, "Cancel").Command!.Execute(null);
            else
                window.Close();
            Assert.False(window.IsVisible);
        }, CancellationToken.None);

        WalkthroughResult result = ReadResult(resultPath);
        Assert.Equal("cancelled", result.Status);
        Assert.Null(result.Values);
    }

    private static (MainWindow Window, MainWindowViewModel Vm) Open(string resultPath)
    {
        var vm = new MainWindowViewModel(Definition, resultPath);
        var window = new MainWindow(vm);
        // The window is built from the view model first and then handed back to it.
        vm.BindWindow(window);
        window.Show();
        return (window, vm);
    }

    /// <summary>
    /// Matches only buttons whose content is this exact string; Single fails if there is no such
    /// button or more than one.
    /// </summary>
    private static Button ButtonWith(Window window, string content) =>
        window.GetVisualDescendants().OfType<Button>().Single(b => (b.Content as string) == content);

    private static TextBox Input(Window window) => window.GetVisualDescendants().OfType<TextBox>().Single();

    private static WalkthroughResult ReadResult(string path)
    {
        using FileStream stream = File.OpenRead(path);
        // The null-forgiving operator assumes that the file holds a JSON object and not the
        // literal null.
        return JsonSerializer.Deserialize(stream, WalkthroughJsonContext.Default.WalkthroughResult)!;
    }
}
