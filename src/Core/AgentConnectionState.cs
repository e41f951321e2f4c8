/*
 * Names the three connection phases that the status snapshot reports.
 */
namespace SellerBot.Agent.Core;

public enum AgentConnectionState
{
    Disconnected,
    Connecting,
    Connected,
}
