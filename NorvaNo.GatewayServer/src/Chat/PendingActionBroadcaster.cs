using System.Threading.Channels;
using NorvaNo.Contracts.Chat;

namespace NorvaNo.GatewayServer.Chat;

/// <summary>
/// Hands proposed actions from the tool pipeline (agent tool requests held for approval, MCP tool
/// calls) to the chat stream that is open, which shows them as proposed-action cards.
/// </summary>
public sealed class PendingActionBroadcaster
{
    private readonly Channel<ProposedAction> _channel = Channel.CreateUnbounded<ProposedAction>();

    public ChannelReader<ProposedAction> Reader => _channel.Reader;

    public ChannelWriter<ProposedAction> Writer => _channel.Writer;
}
