namespace NorvaNo.Common.Time;

/// <summary>
/// Wall-clock implementation of <see cref="IClock"/> using <see cref="DateTimeOffset.UtcNow"/>.
/// </summary>
public sealed class SystemClock : IClock
{
    /// <inheritdoc />
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
