/*
 * Machine identity in snake_case JSON; JsonIgnore keeps the agent auth secret out of serialized
 * output.
 */
using System.Text.Json.Serialization;

namespace SellerBot.Agent.Security;

public sealed record IdentityRecord(
    [property: JsonPropertyName("machine_id")] string MachineId,
    [property: JsonIgnore] string AgentAuthSecret,
    [property: JsonPropertyName("install_id")] string InstallId,
    [property: JsonPropertyName("created_at")] DateTimeOffset CreatedAt);
