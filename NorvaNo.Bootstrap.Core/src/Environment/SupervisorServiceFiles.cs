namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// The background-service hand-off between the gateway and the maintenance host, under
/// <c>&lt;data&gt;/config/</c>: the pending request, the last result and the registration marker.
/// </summary>
public static class SupervisorServiceFiles
{
    public const string PendingFileName = "supervisor-service-pending.json";
    public const string ResultFileName = "supervisor-service-result.json";
    public const string MarkerFileName = "supervisor-service.json";

    public static void WritePending(string dataDirectory, PendingSupervisorServiceChange pending) =>
        ConfigJsonFile.Write(dataDirectory, PendingFileName, pending);

    public static PendingSupervisorServiceChange? TryReadPending(string dataDirectory) =>
        ConfigJsonFile.TryRead<PendingSupervisorServiceChange>(dataDirectory, PendingFileName);

    public static void DeletePending(string dataDirectory) =>
        ConfigJsonFile.Delete(dataDirectory, PendingFileName);

    public static void WriteResult(string dataDirectory, SupervisorServiceApplyResult result) =>
        ConfigJsonFile.Write(dataDirectory, ResultFileName, result);

    public static SupervisorServiceApplyResult? TryReadResult(string dataDirectory) =>
        ConfigJsonFile.TryRead<SupervisorServiceApplyResult>(dataDirectory, ResultFileName);

    public static void WriteMarker(string dataDirectory, SupervisorServiceMarker marker) =>
        ConfigJsonFile.Write(dataDirectory, MarkerFileName, marker);

    /// <summary>Null when no registration was recorded or the marker is unreadable.</summary>
    public static SupervisorServiceMarker? TryReadMarker(string dataDirectory) =>
        ConfigJsonFile.TryRead<SupervisorServiceMarker>(dataDirectory, MarkerFileName);
}
