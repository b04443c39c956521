using Microsoft.Extensions.Logging;

namespace NorvaNo.Bootstrap.Core.Infrastructure;

/// <summary>
/// Keeps the agent runtime logs in <c>&lt;data&gt;/logs</c> (the OpenClaw and Hermes gateways and
/// the local model server, which their children append to) within a size cap: a file over the
/// cap is moved to <c>.1</c>, replacing the previous one. Runs before each agent start and then
/// every hour.
/// </summary>
public sealed class AgentRuntimeLogPruner : IDisposable
{
    private const long MaximumBytes = 20 * 1024 * 1024;
    private static readonly TimeSpan Interval = TimeSpan.FromHours(1);
    private static readonly string[] RuntimeLogs = ["openclaw-gateway.log", "hermes-gateway.log", "ollama-server.log"];

    private readonly string _logDirectory;
    private readonly ILogger _logger;
    private readonly object _gate = new();
    private Timer? _timer;

    public AgentRuntimeLogPruner(string dataRoot, ILogger logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        _logDirectory = Path.Combine(dataRoot, "logs");
        _logger = logger;
    }

    public void PruneOnAgentStart()
    {
        lock (_gate)
        {
            foreach (var name in RuntimeLogs)
            {
                var path = Path.Combine(_logDirectory, name);
                try
                {
                    var file = new FileInfo(path);
                    if (!file.Exists || file.Length <= MaximumBytes)
                        continue;
                    File.Move(path, path + ".1", overwrite: true);
                    _logger.LogInformation("Rotated agent runtime log {LogFile} ({Bytes} bytes)", name, file.Length);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    _logger.LogWarning("Agent runtime log {LogFile} not rotated: {Reason}", name, ex.Message);
                }
            }
        }
    }

    public void Start()
    {
        lock (_gate)
            _timer ??= new Timer(_ => PruneOnAgentStart(), null, Interval, Interval);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
