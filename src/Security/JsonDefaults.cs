/*
 * Shared serializer settings: lowercase snake_case property names and indented output.
 */
using System.Text.Json;

namespace SellerBot.Agent.Security;

public static class JsonDefaults
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true,
    };
}
