/*
 * Reads --definition and --result from the command line, opens the run log, then reads and
 * validates the walkthrough definition JSON. It hands a view model built from the definition and
 * the result path to App, then runs the desktop lifetime. The exit code is 2 for missing
 * arguments, 1 for a definition that cannot be read or fails validation, and 0 otherwise.
 */
using System.Text.Json;
using Avalonia;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NorvaNo.Bootstrap.Core.Walkthroughs;
using NorvaNo.Logging;
using NorvaNo.Walkthrough.ViewModels;

namespace NorvaNo.Walkthrough;

internal static class Program
{
    /// <summary>
    /// The helper's run log; the view model takes it when it is created, so Main sets it first.
    /// </summary>
    internal static ILogger RunLog { get; private set; } = NullLogger.Instance;

    /// <summary>
    /// Started by WalkthroughLauncher as <c>NorvaNo.Walkthrough --definition &lt;definition.json&gt; --result &lt;result.json&gt;</c>.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        string? definitionPath = null;
        string? resultPath = null;
        // The i + 1 bound means a flag with no value after it is ignored. A repeated flag keeps
        // its last value.
        for (var i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--definition")
                definitionPath = args[++i];
            else if (args[i] == "--result")
                resultPath = args[++i];
        }

        if (definitionPath is null || resultPath is null)
        {
            Console.Error.WriteLine("Usage: NorvaNo.Walkthrough --definition <definition.json> --result <result.json>");
            return 2;
        }

        // An empty data root makes the logger take NORVANO_DATA_DIR, else ~/.norvano.
        using var logFactory = NorvaNoLogging.CreateLoggerFactory("walkthrough", "");
        RunLog = logFactory.CreateLogger("NorvaNo.Walkthrough");

        WalkthroughDefinition definition;
        try
        {
            // The using block closes the file before validation runs.
            using (var stream = File.OpenRead(definitionPath))
            {
                definition = JsonSerializer.Deserialize(stream, WalkthroughJsonContext.Default.WalkthroughDefinition)!;
            }

            WalkthroughValidation.Validate(definition);
        }
        catch (Exception ex)
        {
            RunLog.LogError(ex, "Could not read the walkthrough definition {DefinitionPath}", definitionPath);
            Console.Error.WriteLine($"Could not read the walkthrough definition: {ex.Message}");
            // The failure goes to both the run log and stderr, and no window is shown.
            return 1;
        }

        RunLog.LogInformation(
            "Walkthrough {WalkthroughId} started (pid {Pid}) with {StepCount} steps",
            definition.Id,
            Environment.ProcessId,
            definition.Steps.Count);

        App.ViewModel = new MainWindowViewModel(definition, resultPath);
        // This blocks until the window closes.
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        // The exit code is 0 whether the walkthrough finished or was cancelled. The outcome
        // reaches the caller through the result file that the view model writes.
        return 0;
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
