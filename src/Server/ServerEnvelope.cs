/*
 * Reads only the message type, so handlers can dispatch before full parsing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SellerBot.Agent.Server;

public sealed record ServerEnvelope
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = string.Empty;
}
