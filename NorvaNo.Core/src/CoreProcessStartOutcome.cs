namespace NorvaNo.Core;

/// <summary>How a core service launch through <see cref="BootstrappedProcess"/> ended.</summary>
public enum CoreProcessStartOutcome
{
    Started,
    BinaryNotFound,
    ProcessStartFailed,
    ExitedDuringBootstrap,
}
