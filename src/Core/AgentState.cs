using System.Threading.Channels;

namespace SellerBot.Agent.Core;

/// <summary>
/// The outbound frame queue. Frames wait here while the agent is disconnected, and the connection
/// takes them out in the order they were queued.
/// </summary>
public sealed class AgentState
{
    private readonly Channel<string> _outbound = Channel.CreateUnbounded<string>(new UnboundedChannelOptions
    {
        SingleReader = true,
        SingleWriter = false,
    });

    public ChannelReader<string> Outbound => _outbound.Reader;

    public void QueueOutbound(string frame)
    {
        _outbound.Writer.TryWrite(frame);
    }
}
