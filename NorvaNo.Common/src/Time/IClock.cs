/*
 * Declares an interface whose implementations supply one read-only DateTimeOffset value, UtcNow.
 */
namespace NorvaNo.Common.Time;

public interface IClock
{
    DateTimeOffset UtcNow { get; }
}
