namespace NorvaNo.TrayAgent;

using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Core;
using NorvaNo.Core.Supervision;
using NorvaNo.Core.SupervisorControl;

/// <summary>
/// The tray: no main window. The splash shows while the supervisor is made sure of (started from
/// the install tree when none runs on the data folder); once it is ready the dashboard opens, and
/// the tray icon, the approvals popup, the approval and host-signal pollers and the desktop-action
/// long-poll run until "Shut down".
/// </summary>
public partial class App : Application
{
    private static readonly Color Starting = Color.Parse("#F59E0B");
    private static readonly Color Running = Color.Parse("#22C55E");
    private static readonly Color Failed = Color.Parse("#EF4444");

    private readonly CancellationTokenSource _stop = new();
    private ILogger _log = null!;
    private string _dataDir = null!;
    private StartupStatusWindow _splash = null!;
    private TrayIcon _trayIcon = null!;
    private GracefulShutdownSequencer _shutdown = null!;
    private string? _adminKey;
    private SupervisorControlClient? _control;
    private ApprovalPollingService? _poller;
    private HostSignalReporter? _hostSignals;
    private ApprovalPopupWindow? _popup;
    private TrayRestartCoordinator? _restarts;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            _log = Program.LogFactory.CreateLogger<App>();
            _dataDir = TrayDataDir.Resolve(desktop.Args ?? []);
            _splash = new StartupStatusWindow();
            _splash.Show();

            var menu = new NativeMenu();
            menu.Items.Add(MenuItem("Approvals", ShowPopup));
            menu.Items.Add(MenuItem("Open dashboard", () => ControlAppLauncher.Launch(_adminKey)));
            menu.Items.Add(new NativeMenuItemSeparator());
            menu.Items.Add(MenuItem("Shut down NorvaNo", () => _ = _shutdown.ExecuteAsync(
                status => Dispatcher.UIThread.Post(() => _splash.UpdateStatus(status)))));
            _trayIcon = new TrayIcon { Icon = TrayIconHelper.CreateStatusIcon(Starting), ToolTipText = "NorvaNo", Menu = menu };
            _trayIcon.Clicked += (_, _) => ShowPopup();
            TrayIcon.SetIcons(this, [_trayIcon]);

            _shutdown = new GracefulShutdownSequencer(
                showPopup: () => Dispatcher.UIThread.Post(() =>
                {
                    _popup?.Hide();
                    _splash.BeginShutdown();
                    _splash.Show();
                }),
                runTeardown: _ => StopEverythingAsync(),
                shutdown: () => Dispatcher.UIThread.Post(() => desktop.Shutdown()));

            _ = StartAsync();
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>A second <c>NorvaNo</c> start on this data folder asks this one to show itself.</summary>
    internal void Reshow() => Dispatcher.UIThread.Post(ShowPopup);

    private async Task StartAsync()
    {
        try
        {
            await EnsureSupervisorAsync();
            _adminKey = await Task.Run(ResolveAdminKey);
            _control = new SupervisorControlClient(_dataDir, _adminKey);
            while (await _control.GetStatusAsync(_stop.Token) is not { Ready: true } and var status)
            {
                // The supervisor reports a failed boot in its status text and retries it with backoff.
                if (status?.StatusText.StartsWith("Startup failed", StringComparison.Ordinal) == true)
                    throw new InvalidOperationException(status.StatusText);
                if (!SupervisorRuntimeFile.IsSupervisorAlive(SupervisorRuntimeFile.TryRead(_dataDir)))
                    throw new InvalidOperationException("The NorvaNo supervisor stopped.");
                if (status is not null)
                    _splash.UpdateStatus(status.StatusText);
                await Task.Delay(500, _stop.Token);
            }

            _splash.ShowSuccess();
            _trayIcon.Icon = TrayIconHelper.CreateStatusIcon(Running);
            StartServices();
            ControlAppLauncher.Launch(_adminKey);
            DispatcherTimer.RunOnce(() => { if (!_shutdown.HasStarted) _splash.Hide(); }, TimeSpan.FromSeconds(2));
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "NorvaNo did not start");
            _splash.ShowError(ex.Message);
            _trayIcon.Icon = TrayIconHelper.CreateStatusIcon(Failed);
        }
    }

    /// <summary>
    /// A live supervisor on the data folder (its runtime record) is used as it is; otherwise
    /// <c>supervisor/NorvaNo.Supervisor --data-dir</c> is started from the install tree, detached:
    /// it outlives the tray. Ready to talk once its record names the control socket.
    /// </summary>
    private async Task EnsureSupervisorAsync()
    {
        Process? started = null;
        if (!SupervisorRuntimeFile.IsSupervisorAlive(SupervisorRuntimeFile.TryRead(_dataDir)))
        {
            _splash.UpdateStatus("Starting the NorvaNo supervisor…");
            var exe = Path.Combine(AppContext.BaseDirectory, "supervisor", OperatingSystem.IsWindows() ? "NorvaNo.Supervisor.exe" : "NorvaNo.Supervisor");
            var startInfo = new ProcessStartInfo(exe) { UseShellExecute = false };
            startInfo.ArgumentList.Add("--data-dir");
            startInfo.ArgumentList.Add(_dataDir);
            started = Process.Start(startInfo);
        }

        while (SupervisorRuntimeFile.TryRead(_dataDir) is not { SocketPath.Length: > 0 } record
               || !SupervisorRuntimeFile.IsSupervisorAlive(record))
        {
            if (started is { HasExited: true })
                throw new InvalidOperationException($"The NorvaNo supervisor exited (code {started.ExitCode}).");
            _splash.UpdateStatus(SupervisorRuntimeFile.TryRead(_dataDir)?.WaitingForSecretStore == true
                ? "Waiting for the secret store…"
                : "Waiting for the NorvaNo supervisor…");
            await Task.Delay(500, _stop.Token);
        }
    }

    /// <summary>The admin key from the SecretStore, as the supervisor gets it.</summary>
    private string ResolveAdminKey()
    {
        Environment.SetEnvironmentVariable(OpenClawMcpBridgeConfig.SecretStoreKeyEnvVar, OpenClawMcpBridgeConfig.EnsureSecretStoreKey(_dataDir));
        var secret = SecretResolver.Resolve(_dataDir);
        return secret.Success ? secret.AdminKey! : throw new InvalidOperationException(secret.Error);
    }

    private void StartServices()
    {
        _poller = new ApprovalPollingService(_adminKey!);
        _hostSignals = new HostSignalReporter(_adminKey!);
        _restarts = new TrayRestartCoordinator(
            new SupervisorRestartController(_control!),
            status => Dispatcher.UIThread.Post(() =>
            {
                _splash.UpdateStatus(status);
                _splash.Show();
            }),
            () => Dispatcher.UIThread.Post(() => ControlAppLauncher.Launch(_adminKey)));

        _popup = new ApprovalPopupWindow(_poller);
        _popup.DashboardRequested += path => ControlAppLauncher.Launch(_adminKey, path);
        _popup.RestartRequested += action => _ = RestartAsync(action);
        _poller.NewApprovalsDetected += _ => Dispatcher.UIThread.Post(ShowPopup);
        _poller.PendingCountChanged += count => Dispatcher.UIThread.Post(() =>
        {
            _trayIcon.ToolTipText = count == 0 ? "NorvaNo" : $"NorvaNo: {count} pending approval(s)";
            if (_popup.IsVisible)
                _popup.RefreshApprovals();
        });
        _ = Task.Run(() => RunDesktopActionsAsync(_stop.Token));
    }

    private void ShowPopup()
    {
        if (_popup is null || _shutdown.HasStarted)
            return;
        _popup.RefreshApprovals();
        _popup.Show();
        // Beside the tray: the bottom-right corner of the screen.
        if (_popup.Screens.ScreenFromWindow(_popup)?.WorkingArea is { } area)
            _popup.Position = new PixelPoint(area.Right - (int)_popup.Width - 12, area.Bottom - (int)_popup.Height - 12);
        _popup.Activate();
    }

    private async Task RestartAsync(ServiceRestartAction action)
    {
        _popup!.SetProcessesEnabled(false);
        await Task.Run(() => action switch
        {
            ServiceRestartAction.Gateway => _restarts!.RestartGatewayAsync(),
            ServiceRestartAction.Executor => _restarts!.RestartExecutorAsync(),
            ServiceRestartAction.McpBridge => _restarts!.RestartMcpBridgeAsync(),
            _ => _restarts!.RestartAllAsync(),
        });
        _popup.SetProcessesEnabled(true);
        DispatcherTimer.RunOnce(() => { if (!_shutdown.HasStarted) _splash.Hide(); }, TimeSpan.FromSeconds(3));
    }

    /// <summary>
    /// The supervisor hands actions that need the desktop session (a firewall change behind an
    /// elevation prompt) to the tray through <c>DesktopActionBroker</c>: a 20 s long-poll, the
    /// firewall step run here, the result posted back.
    /// </summary>
    private async Task RunDesktopActionsAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var action = await _control!.WaitForDesktopActionAsync(ct);
                if (action is null)
                {
                    // An empty hold and a transport failure look alike; the pause keeps a
                    // supervisor that is gone from turning this into a hot loop.
                    await Task.Delay(TimeSpan.FromSeconds(1), ct);
                    continue;
                }

                if (action.Kind == SupervisorDesktopAction.FirewallKind)
                {
                    var result = await NetworkModeChangeService.ApplyFirewallForPendingChangeAsync(action.NetworkModeChange, ct);
                    await _control.ReportDesktopActionResultAsync(
                        new SupervisorDesktopActionResult(action.ActionId, result.Status.ToString(), result.Detail ?? string.Empty), ct);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Desktop action failed");
            }
        }
    }

    /// <summary>Shut down NorvaNo: the supervisor stops the agents and core services and exits.</summary>
    private async Task StopEverythingAsync()
    {
        _stop.Cancel();
        _poller?.Dispose();
        _hostSignals?.Dispose();
        if (_control is not null)
        {
            var record = SupervisorRuntimeFile.TryRead(_dataDir);
            await _control.StopAsync();
            var deadline = DateTime.UtcNow.AddMinutes(2);
            while (SupervisorRuntimeFile.IsSupervisorAlive(record) && DateTime.UtcNow < deadline)
                await Task.Delay(250);
        }
        ServiceProcessKiller.KillControlApp();
    }

    private static NativeMenuItem MenuItem(string header, Action onClick)
    {
        var item = new NativeMenuItem(header);
        item.Click += (_, _) => onClick();
        return item;
    }
}
