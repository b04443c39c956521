/*
 * Opens a Photino web-view window on the gateway dashboard URL and bridges JSON messages from the
 * page to agent-host operations. Main takes the URL from --gateway-url or the built base URI, can
 * rewrite it to a bootstrap route using a ticket read from stdin, and then runs the window until
 * it closes. If the native shell fails to load, Main opens the default browser instead. Web
 * messages that start with '{' are parsed and dispatched by their "type" to handlers. Each handler
 * builds a fresh AgentHostOpRouter over the data directory and answers with camel-cased JSON sent
 * through window.Invoke. Two static flags are shared: one applies the initial size once, and the
 * other, set on close, makes later replies drop silently.
 */
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Core;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Photino.NET;
using Environment = System.Environment;

namespace NorvaNo.ControlApp;

internal static class Program
{
    /// <summary>
    /// Set by OnWindowClosing and never cleared. Once true, TryInvoke skips every reply, and an
    /// InvalidOperationException from Invoke is swallowed only while it is set.
    /// </summary>
    private static bool _isShuttingDown;
    /// <summary>
    /// Makes OnWindowCreated size and center the window only the first time it runs with a
    /// PhotinoWindow sender.
    /// </summary>
    private static bool _initialSizeApplied;

    /// <summary>
    /// Main returns 0 after a normal close or a successful browser fallback, and 1 after any other
    /// failure.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Seed the MCP bridge install-directory hint from this process before
        // anything below reads the bridge config.
        OpenClawMcpBridgeConfig.TrySetInstallDirectoryHintFromProcess();

        // ParseArg takes the element after the flag. When the flag is absent or is the last
        // argument, the URL comes from GatewayUriBuilder's base URI instead.
        var gatewayUrl = ParseArg(args, "--gateway-url") ?? GatewayUriBuilder.BuildBaseUri().AbsoluteUri;
        ControlAppLog.Write("ControlApp starting; gateway=" + gatewayUrl);

        // With --bootstrap-ticket-stdin the tray writes one ticket line on stdin: the window (or the
        // browser fallback) opens the gateway's bootstrap route, which signs in and redirects.
        if (args.Contains("--bootstrap-ticket-stdin") && Console.In.ReadLine()?.Trim() is { Length: > 0 } ticket)
        {
            // stdin is read only when the flag is present, because && short-circuits. A trimmed
            // empty line or end of input (null) leaves the URL unchanged.
            gatewayUrl = BuildBootstrapUrl(gatewayUrl, ticket);
        }

        try
        {
            // RunWindow blocks until the window closes, so reaching the log line below means the
            // message loop ended without throwing.
            RunWindow(gatewayUrl);
            ControlAppLog.Write("ControlApp window closed normally.");
            return 0;
        }
        catch (Exception ex) when (IsNativeShellLoadFailure(ex))
        {
            // The native Photino web-view shell could not be loaded, so fall back
            // to the OS default browser pointed at the dashboard URL.
            ControlAppLog.Write($"FATAL: the Photino native web-view shell failed to load: {ex}");

            // The Linux hint is only logged. The browser fallback below runs on every OS.
            if (OperatingSystem.IsLinux())
            {
                ControlAppLog.Write(
                    "Linux hint: run 'ldd <install-dir>/Photino.Native.so | grep \"not found\"' to see the missing " +
                    "native library. The shell needs libgtk-3-0 and libwebkit2gtk-4.1-0 and glibc >= 2.38 " +
                    "(Ubuntu 24.04 or newer). Falling back to the default browser.");
            }

            // stderr gets only the exception message, while the log above keeps the full exception
            // text.
            Console.Error.WriteLine(
                "NorvaNo ControlApp: native web-view shell failed to load: " + ex.Message);

            // Exit 0 once the browser shows the dashboard, so the tray's early-exit watchdog opens
            // no second tab; 1 only when the browser could not be opened either.
            return TryOpenBrowserFallback(gatewayUrl) ? 0 : 1;
        }
        catch (Exception ex)
        {
            // Catches anything else RunWindow throws, including non-native failures during window
            // setup.
            ControlAppLog.Write($"FATAL: unhandled ControlApp exception: {ex}");
            Console.Error.WriteLine($"NorvaNo ControlApp: fatal error: {ex}");
            return 1;
        }
    }

    /// <summary>
    /// Walks the exception and each of its inner exceptions. Returns true at the first link that is
    /// a DllNotFound, EntryPointNotFound or BadImageFormat exception, or a
    /// TypeInitializationException with no inner exception. A TypeInitializationException that has
    /// an inner exception is not matched itself, but the loop still tests that inner exception.
    /// </summary>
    private static bool IsNativeShellLoadFailure(Exception exception)
    {
        for (var cursor = exception; cursor != null; cursor = cursor.InnerException)
        {
            if (cursor is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException
                || (cursor is TypeInitializationException && cursor.InnerException == null))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// UseShellExecute = true lets the OS pass the URL to its default handler instead of starting
    /// it as an executable. Any exception from Process.Start is logged and yields false.
    /// </summary>
    private static bool TryOpenBrowserFallback(string gatewayUrl)
    {
        try
        {
            Process.Start(new ProcessStartInfo(gatewayUrl) { UseShellExecute = true });
            ControlAppLog.Write("Opened the dashboard in the default browser instead: " + gatewayUrl);
            return true;
        }
        catch (Exception ex)
        {
            ControlAppLog.Write($"Browser fallback failed too: {ex.Message}. The dashboard remains reachable at {gatewayUrl}.");
            return false;
        }
    }

    /// <summary>
    /// The gateway's ticket-redeeming route on the same origin, redirecting to the path (and query)
    /// of <paramref name="gatewayUrl"/>.
    /// </summary>
    private static string BuildBootstrapUrl(string gatewayUrl, string ticket)
    {
        // The relative part starts with '/', so only scheme, host and port of the gateway survive
        // and its path is replaced. For example, a gateway path of "/dash?x=1" and ticket "a b"
        // give ticket=a%20b&redirect=%2Fdash%3Fx%3D1, and the bootstrap route then sends the page
        // back to /dash?x=1.
        var gateway = new Uri(gatewayUrl);
        return new Uri(gateway, "/api/local/session/bootstrap?ticket=" + Uri.EscapeDataString(ticket)
            + "&redirect=" + Uri.EscapeDataString(gateway.PathAndQuery)).AbsoluteUri;
    }

    private static void RunWindow(string gatewayUrl)
    {
        // Handlers are registered before Load so no created, closing or message event is missed.
        // SetUseOsDefaultSize(false) leaves sizing to OnWindowCreated.
        var window = new PhotinoWindow()
            .SetTitle("NorvaNo")
            .SetUseOsDefaultSize(false)
            .SetResizable(true)
            .SetDevToolsEnabled(false)
            .RegisterWindowCreatedHandler(OnWindowCreated)
            .RegisterWindowClosingHandler(OnWindowClosing)
            .RegisterWebMessageReceivedHandler(OnWebMessage)
            .Load(gatewayUrl);

        // The icon is looked for under the app base directory first, then under the executable's
        // directory. If neither file exists, the window keeps its default icon.
        var iconPath = Path.Combine(AppContext.BaseDirectory, "Resources", "norvano-icon.ico");
        if (!File.Exists(iconPath))
        {
            var procDir = Path.GetDirectoryName(Environment.ProcessPath);
            if (procDir is not null)
            {
                iconPath = Path.Combine(procDir, "Resources", "norvano-icon.ico");
            }
        }

        if (File.Exists(iconPath))
        {
            window.SetIconFile(iconPath);
        }

        // The handler captures this window so a fatal error can be shown in a dialog. If the
        // window can no longer show it, the InvalidOperationException is dropped because the
        // message is already logged.
        AppDomain.CurrentDomain.UnhandledException += (_, error) =>
        {
            var message = error.ExceptionObject?.ToString() ?? "Unknown fatal error.";
            ControlAppLog.Write("Unhandled exception: " + message);

            try
            {
                window.ShowMessage("Fatal exception", message, PhotinoDialogButtons.Ok, PhotinoDialogIcon.Info);
            }
            catch (InvalidOperationException)
            {
                // Window not available — message already logged above.
            }
        };

        // Blocks this STA thread for the window's lifetime; web messages and events are raised
        // while it waits.
        window.WaitForClose();
    }

    /// <summary>
    /// The loop stops one element early, so args[i + 1] is always in range. The first ordinal,
    /// case-sensitive match wins, and a flag in the last position yields null.
    /// </summary>
    private static string? ParseArg(string[] args, string name)
    {
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], name, StringComparison.Ordinal))
            {
                return args[i + 1];
            }
        }

        return null;
    }

    private static void OnWindowCreated(object? sender, EventArgs args)
    {
        // The sender check also guards the cast below; a non-PhotinoWindow sender leaves the flag
        // unset.
        if (_initialSizeApplied || sender is not PhotinoWindow window)
        {
            return;
        }

        _initialSizeApplied = true;

        var size = ComputeInitialSize(window);
        window.SetSize(size).Center();
    }

    private static void OnWebMessage(object? sender, string message)
    {
        if (sender is not PhotinoWindow window)
        {
            return;
        }

        // Non-JSON messages are ignored. The async handler is discarded, not awaited, so it must
        // catch its own exceptions, which it does.
        if (message.StartsWith('{'))
        {
            _ = HandleJsonMessageAsync(window, message);
        }
    }

    private static async Task HandleJsonMessageAsync(PhotinoWindow window, string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // A message without "type" is ignored, and a type not listed in the switch falls
            // through with no reply.
            if (root.TryGetProperty("type", out var typeProp))
            {
                var type = typeProp.GetString();
                // Read once for every handler. It is null when "targetAgent" is missing or is not
                // a JSON string.
                var targetAgent = ReadTargetAgent(root);

                switch (type)
                {
                    case "getModelStatus":
                        HandleGetModelStatus(window, targetAgent);
                        break;
                    case "configureModel":
                        {
                            // A missing field throws KeyNotFoundException and a non-string value
                            // throws InvalidOperationException. Neither is a JsonException, so
                            // both reach the general catch and come back as an "error" message.
                            var provider = root.GetProperty("provider").GetString()!;
                            var modelId = root.GetProperty("modelId").GetString()!;
                            var apiKey = root.GetProperty("apiKey").GetString()!;
                            await HandleConfigureModelAsync(window, provider, modelId, apiKey, targetAgent);
                            break;
                        }

                    case "getKnownProviders":
                        await HandleGetKnownProvidersAsync(window, targetAgent);
                        break;
                    case "openclawConfigure":
                        await HandleAgentConfigureAsync(window, targetAgent);
                        break;
                    case "openclawRepair":
                        await HandleAgentRepairAsync(window, targetAgent);
                        break;
                    case "openclawUpdate":
                        await HandleOpenClawUpdateAsync(window);
                        break;
                    case "openclawRestart":
                        await HandleAgentRestartAsync(window, targetAgent);
                        break;
                    case "openclawStart":
                        await HandleAgentStartAsync(window, targetAgent);
                        break;
                    case "openclawOpenUi":
                        HandleAgentOpenUi(window, targetAgent);
                        break;
                    case "openclawOpenLogs":
                        HandleAgentOpenLogs(window, targetAgent);
                        break;
                    case "getUserSettings":
                        HandleGetUserSettings(window);
                        break;
                    case "setUserSetting":
                        HandleSetUserSetting(root);
                        break;
                    case "validateOpenClawConfig":
                        await HandleValidateConfigAsync(window, targetAgent);
                        break;
                }
            }
        }
        catch (JsonException)
        {
            // Ignore malformed JSON messages from the web page.
        }
        catch (Exception ex)
        {
            // Every non-JSON exception from a handler, such as a router failure or a bad field
            // type, is reported to the page with only its message.
            SendBridgeMessage(window, new
            {
                type = "error",
                message = ex.Message
            });
        }
    }

    /// <summary>
    /// A new router per message means no router state carries over between requests. targetAgent in
    /// each reply is the router's resolution of the requested name, not the raw value.
    /// </summary>
    private static void HandleGetModelStatus(PhotinoWindow window, string? targetAgent)
    {
        var router = CreateRouter();
        var status = router.GetModelStatus(targetAgent);
        SendBridgeMessage(window, new
        {
            type = "modelStatus",
            defaultModel = status.DefaultModel,
            missingProviders = status.MissingProviders.ToArray(),
            isFullyConfigured = status.IsFullyConfigured,
            targetAgent = router.ResolveTargetAgent(targetAgent)
        });
    }
    /// <summary>
    /// Awaited with ConfigureAwait(false), so the reply may be built on a thread-pool thread;
    /// SendBridgeMessage handles the thread hop.
    /// </summary>
    private static async Task HandleConfigureModelAsync(PhotinoWindow window, string provider, string modelId, string apiKey, string? targetAgent)
    {
        var router = CreateRouter();
        var result = await router.ConfigureModelAsync(provider, modelId, apiKey, targetAgent).ConfigureAwait(false);
        SendBridgeMessage(window, new
        {
            type = "modelConfigResult",
            success = result.Success,
            message = result.Message,
            error = result.Error,
            requiresRestart = result.RequiresRestart,
            targetAgent = router.ResolveTargetAgent(targetAgent)
        });
    }

    private static async Task HandleGetKnownProvidersAsync(PhotinoWindow window, string? targetAgent)
    {
        var router = CreateRouter();
        var providers = await router.GetKnownProvidersAsync(targetAgent).ConfigureAwait(false);
        // Providers and their models are copied into arrays, so the serializer sees concrete
        // values rather than deferred LINQ queries.
        var payload = providers.Select(p => new
        {
            provider = p.Provider,
            displayName = p.DisplayName,
            defaultModel = p.DefaultModel,
            apiKeyUrl = p.ApiKeyUrl,
            apiKeyGuide = p.ApiKeyGuide,
            keyless = p.Keyless,
            baseUrl = p.BaseUrl,
            manageUrl = p.ManageUrl,
            models = p.Models.Select(m => new { id = m.Id, displayName = m.DisplayName }).ToArray()
        }).ToArray();

        SendBridgeMessage(window, new
        {
            type = "knownProviders",
            providers = payload,
            targetAgent = router.ResolveTargetAgent(targetAgent)
        });
    }

    /// <summary>
    /// Configure, repair, restart and start share one shape: run the router call, then report it
    /// through SendOperationResult under a fixed operation name.
    /// </summary>
    private static async Task HandleAgentConfigureAsync(PhotinoWindow window, string? targetAgent)
    {
        var router = CreateRouter();
        var result = await router.ConfigureAsync(targetAgent).ConfigureAwait(false);
        SendOperationResult(window, "configure", router.ResolveTargetAgent(targetAgent), result);
    }

    private static async Task HandleAgentRepairAsync(PhotinoWindow window, string? targetAgent)
    {
        var router = CreateRouter();
        var result = await router.RepairAsync(targetAgent).ConfigureAwait(false);
        SendOperationResult(window, "repair", router.ResolveTargetAgent(targetAgent), result);
    }

    /// <summary>
    /// Updates are not run from the dashboard; returns guidance pointing to the
    /// Setup Wizard instead of executing anything.
    /// </summary>
    private static Task HandleOpenClawUpdateAsync(PhotinoWindow window)
    {
        // Always reports success = false with guidance text, and has no error or targetAgent
        // field, unlike router-backed results.
        SendBridgeMessage(window, new
        {
            type = "openclawOperationResult",
            operation = "update",
            success = false,
            message = "OpenClaw host updates use a fresh official-installer attempt through NorvaNo Setup Wizard. Re-run Setup Wizard and choose Retry or Repair; this dashboard does not execute installers.",
            warnings = Array.Empty<string>()
        });

        // Returns a completed task so the dispatcher can await it like the other handlers.
        return Task.CompletedTask;
    }

    private static async Task HandleAgentRestartAsync(PhotinoWindow window, string? targetAgent)
    {
        var router = CreateRouter();
        var result = await router.RestartAsync(targetAgent).ConfigureAwait(false);
        SendOperationResult(window, "restart", router.ResolveTargetAgent(targetAgent), result);
    }

    private static async Task HandleAgentStartAsync(PhotinoWindow window, string? targetAgent)
    {
        var router = CreateRouter();
        var result = await router.StartAsync(targetAgent).ConfigureAwait(false);
        SendOperationResult(window, "start", router.ResolveTargetAgent(targetAgent), result);
    }

    private static void HandleAgentOpenUi(PhotinoWindow window, string? targetAgent)
    {
        var router = CreateRouter();
        var result = router.OpenUi(targetAgent);
        SendOperationResult(window, "openUi", router.ResolveTargetAgent(targetAgent), result);
    }

    private static void HandleAgentOpenLogs(PhotinoWindow window, string? targetAgent)
    {
        var router = CreateRouter();
        var result = router.OpenLogs(targetAgent);
        SendOperationResult(window, "openLogs", router.ResolveTargetAgent(targetAgent), result);
    }

    private static void HandleGetUserSettings(PhotinoWindow window)
    {
        // Same data-directory rule as ResolveDataDir: NORVANO_DATA_DIR, else ~/.norvano.
        var dataDir = Environment.GetEnvironmentVariable("NORVANO_DATA_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".norvano");
        var settings = UserSettings.Load(dataDir);
        SendBridgeMessage(window, new
        {
            type = "userSettings",
            startMinimized = settings.StartMinimized
        });
    }

    /// <summary>
    /// Loads settings, changes only "startMinimized", and saves, so an unknown key re-saves the
    /// settings unchanged. No reply is sent. A non-boolean value makes GetBoolean throw before Save
    /// runs, leaving the stored settings unchanged.
    /// </summary>
    private static void HandleSetUserSetting(JsonElement root)
    {
        var key = root.GetProperty("key").GetString()!;
        var value = root.GetProperty("value");
        var dataDir = Environment.GetEnvironmentVariable("NORVANO_DATA_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".norvano");
        var settings = UserSettings.Load(dataDir);
        if (key == "startMinimized")
        {
            settings.StartMinimized = value.GetBoolean();
        }

        settings.Save(dataDir);
    }

    private static async Task HandleValidateConfigAsync(PhotinoWindow window, string? targetAgent)
    {
        var router = CreateRouter();
        var validation = await router.ValidateAsync(targetAgent).ConfigureAwait(false);
        var agent = router.ResolveTargetAgent(targetAgent);

        // When no config is found, the reply carries only errors and warnings, without configPath,
        // defaultModel or the provider fields.
        if (!validation.Found)
        {
            SendBridgeMessage(window, new
            {
                type = "openclawConfigValidation",
                found = false,
                errors = validation.Errors.ToArray(),
                warnings = validation.Warnings.ToArray(),
                targetAgent = agent
            });
            return;
        }

        SendBridgeMessage(window, new
        {
            type = "openclawConfigValidation",
            found = true,
            configPath = validation.ConfigPath,
            errors = validation.Errors.ToArray(),
            warnings = validation.Warnings.ToArray(),
            defaultModel = validation.DefaultModel,
            isFullyConfigured = validation.IsFullyConfigured,
            missingProviders = validation.MissingProviders,
            targetAgent = agent
        });
    }

    private static AgentHostOpRouter CreateRouter()
    {
        return new AgentHostOpRouter(ResolveDataDir());
    }

    /// <summary>
    /// A JSON null, number or other non-string value is treated the same as a missing property and
    /// yields null.
    /// </summary>
    private static string? ReadTargetAgent(JsonElement root)
    {
        if (!root.TryGetProperty("targetAgent", out var agentProp) || agentProp.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return agentProp.GetString();
    }

    private static string ResolveDataDir()
    {
        // Used for every router. The user-settings handlers repeat the same expression inline.
        return Environment.GetEnvironmentVariable("NORVANO_DATA_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".norvano");
    }

    private static void SendOperationResult(PhotinoWindow window, string operation, string agent, HostOpResult result)
    {
        SendBridgeMessage(window, new
        {
            type = "openclawOperationResult",
            operation,
            success = result.Success,
            message = result.Message,
            error = result.Error,
            warnings = result.Warnings.ToArray(),
            targetAgent = agent
        });
    }

    private static void SendBridgeMessage(PhotinoWindow window, object payload)
    {
        // Anonymous member names are already lower-case, so camel-casing mostly matters for names
        // taken from router results. Options are created anew for each message.
        var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        // Invoke runs the send on the window's thread, which handlers need because they may resume
        // on thread-pool threads after ConfigureAwait(false).
        TryInvoke(window, () => window.SendWebMessage(json));
    }

    private static bool OnWindowClosing(object? sender, EventArgs args)
    {
        // Raised before the window closes, so later replies see the flag and are dropped rather
        // than sent to a released window.
        _isShuttingDown = true;
        return false; // Allow window to close.
    }

    private static void TryInvoke(PhotinoWindow window, Action action)
    {
        if (_isShuttingDown)
        {
            return;
        }

        try
        {
            window.Invoke(action);
        }
        catch (InvalidOperationException) when (_isShuttingDown)
        {
            // Native window already released; safe to ignore during shutdown.
        }
    }

    /// <summary>
    /// Bounds scale with monitor scale, and scales below 1 count as 1. At scale 1 with a 1920x1080
    /// work area, 90 % gives 1728x972, capped to 1440x900. With 1280x720, 1152x648 passes
    /// unchanged. The last step keeps the size within the work area even past the minimums: a 1000
    /// px wide area ends at 1000, not 1024.
    /// </summary>
    private static Size ComputeInitialSize(PhotinoWindow window)
    {
        try
        {
            var monitor = window.MainMonitor;
            var scale = Math.Max(monitor.Scale, 1.0);

            var workingWidth = monitor.WorkArea.Width;
            var workingHeight = monitor.WorkArea.Height;

            var minWidthPx = (int)Math.Ceiling(1024 * scale);
            var minHeightPx = (int)Math.Ceiling(512 * scale);
            var maxWidthPx = (int)Math.Ceiling(1440 * scale);
            var maxHeightPx = (int)Math.Ceiling(900 * scale);

            var targetWidth = (int)Math.Floor(workingWidth * 0.9);
            var targetHeight = (int)Math.Floor(workingHeight * 0.9);

            var width = Math.Max(minWidthPx, Math.Min(maxWidthPx, targetWidth));
            var height = Math.Max(minHeightPx, Math.Min(maxHeightPx, targetHeight));

            return new Size(Math.Min(width, workingWidth), Math.Min(height, workingHeight));
        }
        catch (Exception)
        {
            // Any failure reading the monitor falls back to a fixed 1440x900, unscaled and
            // unclamped.
            return new Size(1440, 900);
        }
    }
}
