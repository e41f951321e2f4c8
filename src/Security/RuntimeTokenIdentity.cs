/*
 * Pairs a machine id with the secret that signs its connections.
 */
namespace SellerBot.Agent.Security;

public sealed record RuntimeTokenIdentity(string MachineId, string AgentAuthSecret);
