namespace NorvaNo.ExecutorChannel;

/// <summary>
/// The kind byte at the start of every transcript, so a tag made for one kind never verifies
/// another.
/// </summary>
public enum ChannelMessageKind : byte
{
    Request = 1,
    Response = 2,
    HealthRequest = 3,
    HealthResponse = 4
}
