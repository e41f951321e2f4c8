/*
 * Produces HMAC-SHA256 signatures as lowercase hex, keyed by the UTF-8 bytes of a secret string.
 */
using System.Security.Cryptography;
using System.Text;

namespace SellerBot.Agent.Security;

public sealed class HmacSigner
{
    public string SignMachineId(string secret, string machineId)
    {
        var secretBytes = Encoding.UTF8.GetBytes(secret);
        return SignPayload(secretBytes, machineId);
    }

    public string SignMachineTimestamp(string secret, string machineId, long timestamp)
    {
        var secretBytes = Encoding.UTF8.GetBytes(secret);
        // Machine id and Unix seconds are joined by a dot, so id "abc" at 42 signs "abc.42".
        return SignPayload(secretBytes, $"{machineId}.{timestamp}");
    }

    private static string SignPayload(byte[] secret, string payload)
    {
        using var hmac = new HMACSHA256(secret);
        // The 32-byte digest always becomes 64 hex characters.
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
    }
}
