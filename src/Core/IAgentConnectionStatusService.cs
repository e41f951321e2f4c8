/*
 * Lets the worker report connection phases while readers take the latest snapshot or follow each
 * change.
 */
namespace SellerBot.Agent.Core;

public interface IAgentConnectionStatusService
{
    AgentConnectionStatusSnapshot Current { get; }

    event EventHandler<AgentConnectionStatusChangedEventArgs>? StatusChanged;

    void MarkConnecting();

    void MarkConnected(string machineId);

    void MarkDisconnected(string error);

    void MarkHeartbeatAck();
}
