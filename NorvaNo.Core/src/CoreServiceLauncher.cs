using System.Diagnostics;
using Microsoft.Extensions.Logging;
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Core;

/// <summary>
/// Starts one core service from the install tree (<c>&lt;install&gt;/&lt;component&gt;/&lt;exe&gt;</c>)
/// with the data folder on its command line and its private bootstrap on stdin, and owns the
/// process until <see cref="Stop"/>.
/// </summary>
internal abstract class CoreServiceLauncher : IDisposable
{
    private readonly string _dataRoot;
    private readonly string _component;
    private readonly string _exeName;
    private readonly ILogger? _logger;
    private Process? _process;

    protected CoreServiceLauncher(string dataRoot, string component, string exeName, ILogger? logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        _dataRoot = dataRoot;
        _component = component;
        _exeName = exeName;
        _logger = logger;
    }

    public CoreProcessStartOutcome LastStartOutcome { get; private set; } = CoreProcessStartOutcome.ProcessStartFailed;

    public bool HasOwnedLiveProcess
    {
        get
        {
            try { return _process is { HasExited: false }; }
            catch (InvalidOperationException) { return false; }
        }
    }

    /// <summary>Starts the service; the bootstrap is zeroed whatever the outcome.</summary>
    public bool TryStart(byte[] bootstrap)
    {
        var binary = ResolveBinary();
        if (binary is null)
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(bootstrap);
            LastStartOutcome = CoreProcessStartOutcome.BinaryNotFound;
            _logger?.LogError("{Component} executable {Exe} not found in the install tree", _component, _exeName);
            return false;
        }

        var startInfo = new ProcessStartInfo(binary)
        {
            WorkingDirectory = Path.GetDirectoryName(binary)!,
        };
        startInfo.ArgumentList.Add("--NorvaNo:DataDirectory=" + _dataRoot);
        startInfo.Environment["NORVANO_DATA_DIR"] = _dataRoot;
        LastStartOutcome = BootstrappedProcess.TryStart(startInfo, bootstrap, out var process);
        if (LastStartOutcome == CoreProcessStartOutcome.Started)
        {
            _process?.Dispose();
            _process = process;
            _logger?.LogInformation("{Component} started (pid {Pid})", _component, process!.Id);
            return true;
        }

        _logger?.LogError("{Component} start failed: {Outcome}", _component, LastStartOutcome);
        return false;
    }

    /// <summary>Stops the owned process; true when none is left running.</summary>
    public bool Stop()
    {
        var process = _process;
        if (process is null)
            return true;
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                if (!process.WaitForExit(10_000))
                    return false;
            }
        }
        catch (InvalidOperationException)
        {
            // Already gone.
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            _logger?.LogWarning(ex, "{Component} could not be stopped", _component);
            return false;
        }

        _logger?.LogInformation("{Component} stopped", _component);
        process.Dispose();
        _process = null;
        return true;
    }

    public void Dispose()
    {
        Stop();
        _process?.Dispose();
        _process = null;
    }

    /// <summary>
    /// Looks in the install root hint, this program's folder and its parent, as the other
    /// component lookups do (a program in a component folder finds its siblings).
    /// </summary>
    private string? ResolveBinary()
    {
        var fileName = OperatingSystem.IsWindows() ? _exeName + ".exe" : _exeName;
        var baseDir = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        foreach (var root in new[] { OpenClawMcpBridgeConfig.InstallDirectoryHint, baseDir, Path.GetDirectoryName(baseDir) })
        {
            if (string.IsNullOrWhiteSpace(root))
                continue;
            foreach (var dir in new[] { Path.Combine(root, _component), MacBundleLayout.ResolveComponentDirectoryFromInstallRoot(root, _component) })
            {
                var path = Path.Combine(dir, fileName);
                if (File.Exists(path))
                    return path;
            }
        }
        return null;
    }
}
