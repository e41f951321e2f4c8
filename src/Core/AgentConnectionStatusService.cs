/*
 * Holds the latest connection snapshot behind a lock. Each Mark method builds a changed copy with
 * a record with-expression, stores it, and then raises StatusChanged with that copy.
 */
namespace SellerBot.Agent.Core;

public sealed class AgentConnectionStatusService : IAgentConnectionStatusService
{
    private readonly object _lock = new();
    /// <summary>
    /// Starts disconnected, with no connect time and no heartbeat-ack time recorded.
    /// </summary>
    private AgentConnectionStatusSnapshot _current = new(AgentConnectionState.Disconnected, "", null, null, "");

    public event EventHandler<AgentConnectionStatusChangedEventArgs>? StatusChanged;

    public AgentConnectionStatusSnapshot Current
    {
        get
        {
            lock (_lock)
            {
                return _current;
            }
        }
    }

    /// <summary>
    /// Clears the last error but keeps the machine id and the earlier times.
    /// </summary>
    public void MarkConnecting() =>
        Update(snapshot => snapshot with { State = AgentConnectionState.Connecting, LastError = "" });

    public void MarkConnected(string machineId) =>
        Update(snapshot => snapshot with
        {
            State = AgentConnectionState.Connected,
            LastError = "",
            LastConnectedAt = DateTimeOffset.UtcNow,
            MachineId = machineId,
        });

    /// <summary>
    /// Keeps the machine id and the times, so a reader can still see when the last connection
    /// began.
    /// </summary>
    public void MarkDisconnected(string error) =>
        Update(snapshot => snapshot with { State = AgentConnectionState.Disconnected, LastError = error });

    /// <summary>
    /// Changes only the ack time and leaves the state as it was.
    /// </summary>
    public void MarkHeartbeatAck() =>
        Update(snapshot => snapshot with { LastHeartbeatAckAt = DateTimeOffset.UtcNow });

    private void Update(Func<AgentConnectionStatusSnapshot, AgentConnectionStatusSnapshot> change)
    {
        AgentConnectionStatusSnapshot snapshot;
        lock (_lock)
        {
            // The copy built here is what the event carries, even if another update replaces
            // _current right after.
            snapshot = _current = change(_current);
        }

        // Raised outside the lock, so a subscriber that reads Current cannot deadlock.
        StatusChanged?.Invoke(this, new AgentConnectionStatusChangedEventArgs(snapshot));
    }
}
