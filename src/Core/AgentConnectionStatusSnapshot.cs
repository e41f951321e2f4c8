/*
 * Immutable record of the agent's connection state, last error, last connect and heartbeat-ack
 * times and machine id, wrapped in event args for change notifications.
 */
namespace SellerBot.Agent.Core;

public sealed record AgentConnectionStatusSnapshot(
    AgentConnectionState State,
    string LastError,
    DateTimeOffset? LastConnectedAt,
    DateTimeOffset? LastHeartbeatAckAt,
    string MachineId);

public sealed class AgentConnectionStatusChangedEventArgs : EventArgs
{
    public AgentConnectionStatusChangedEventArgs(AgentConnectionStatusSnapshot snapshot)
    {
        Snapshot = snapshot;
    }

    public AgentConnectionStatusSnapshot Snapshot { get; }
}
