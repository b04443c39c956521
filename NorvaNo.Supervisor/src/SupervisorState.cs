namespace NorvaNo.Supervisor;

using System.Reflection;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Core.Diagnostics;
using NorvaNo.Core.SingleInstance;
using NorvaNo.Core.Supervision;
using NorvaNo.Core.SupervisorControl;

/// <summary>
/// Shared state between the supervisor host service and the control server: the
/// control-channel keys, the live core-pair orchestrator, and supervisor-owned
/// modules.
/// </summary>
public sealed class SupervisorState : IDisposable
{
    /// <summary>
    /// Prefers the informational version, falls back to the assembly version, then to a fixed text
    /// when neither is present.
    /// </summary>
    private static readonly string VersionString =
        System.Reflection.Assembly.GetExecutingAssembly()
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString()
        ?? "unknown";

    /// <summary>
    /// Continuations run asynchronously so awaiting control-server code does not run inline on the
    /// thread that publishes the keys.
    /// </summary>
    private readonly TaskCompletionSource<SupervisorControlKeys> _controlKeysReady =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Volatile reference swap: writers replace the whole list, readers on other threads always see
    /// a complete array.
    /// </summary>
    private volatile IReadOnlyList<SupervisorAgentHealthRow> _agentHealth = Array.Empty<SupervisorAgentHealthRow>();
    private volatile string _statusText = "Starting…";

    public SupervisorState(string dataRoot, SingleInstanceGuard guard)
    {
        DataRoot = dataRoot;
        Guard = guard;
        Log = new MinimalFileLog("supervisor");
        Broker = new DesktopActionBroker();
    }

    /// <summary>The data root the supervisor works on.</summary>
    public string DataRoot { get; }

    public SingleInstanceGuard Guard { get; }
    public MinimalFileLog Log { get; }
    public DesktopActionBroker Broker { get; }

    /// <summary>The supervisor's control-channel socket path; published in the runtime record.</summary>
    public string? SocketPath { get; set; }

    /// <summary>The live core-pair orchestrator (supervisor-owned), once boot has resolved the secret.</summary>
    public NorvaNo.Core.StartupOrchestrator? Orchestrator { get; set; }

    /// <summary>True once the pre-shell boot succeeded and the pair is up.</summary>
    public volatile bool Ready;

    /// <summary>
    /// True while the supervisor keeps services alive but intentionally does not
    /// run core-pair boot (for example, securely stored credentials are missing).
    /// </summary>
    public volatile bool WaitingForSecretStore;

    /// <summary>
    /// Stays null until the secret store has resolved.
    /// </summary>
    public string? AdminKey { get; set; }

    public string StatusText
    {
        get => _statusText;
        set => _statusText = value;
    }

    public IReadOnlyList<SupervisorAgentHealthRow> AgentHealth
    {
        get => _agentHealth;
        set => _agentHealth = value;
    }

    /// <summary>
    /// Completes once the supervisor can resolve the machine secret-store credential and
    /// derive control-channel keys.
    /// </summary>
    public Task<SupervisorControlKeys> ControlKeysReady => _controlKeysReady.Task;

    /// <summary>
    /// Later calls are ignored once keys are set; the first published keys stay for the life of
    /// this object.
    /// </summary>
    public void PublishControlKeys(SupervisorControlKeys keys) =>
        _controlKeysReady.TrySetResult(keys);

    public SupervisorStatusSnapshot BuildSnapshot()
    {
        // Reads the network-mode file from disk on every snapshot instead of caching it.
        var network = NetworkModeFile.Read(DataRoot);
        return new SupervisorStatusSnapshot(
            VersionString,
            Ready,
            StatusText,
            WaitingForSecretStore,
            Broker.WaitingForDesktopSession,
            AgentHealth,
            network.Mode.ToString(),
            network.Mode == GatewayNetworkMode.Server ? network.PublicPort : null);
    }

    /// <summary>
    /// Publishes the supervisor runtime record: process identity, socket path, waiting flags
    /// and the time of writing.
    /// </summary>
    public void PublishRuntimeRecord()
    {
        // A failed write is logged and swallowed; callers include the 10 s timer, where an
        // exception would otherwise be unhandled.
        try
        {
            var (processId, processStartUnix) = SupervisorRuntimeFile.CurrentProcessIdentity();
            SupervisorRuntimeFile.Write(DataRoot, new SupervisorRuntimeRecord(
                processId,
                processStartUnix,
                SocketPath,
                Broker.WaitingForDesktopSession,
                WaitingForSecretStore,
                DateTimeOffset.UtcNow));
        }
        catch (Exception ex)
        {
            Log.Write("Runtime record publish failed: " + ex.Message);
        }
    }

    public void Dispose()
    {
        // Keys are disposed only if they were published; before the secret store resolves there is
        // nothing to release.
        if (ControlKeysReady.IsCompletedSuccessfully)
        {
            ControlKeysReady.Result.Dispose();
        }
    }
}
