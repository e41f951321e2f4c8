using System.Text.RegularExpressions;

namespace SellerBot.Agent.Logging;

public static class SensitiveDataMasker
{
    private static readonly Regex QuerySecretRegex = new(
        @"(?i)(signature|token|access_token|refresh_token|password|secret|pairing_code|pairingCode|machine_secret|machine_secret_hash|agent_auth_secret)=([^&\s\""']+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex QueryMachineIdRegex = new(
        @"(?i)(machine_id|machineId|MachineId)=([^&\s\""']+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex JsonSecretRegex = new(
        @"(?i)(\""(?:signature|token|access_token|refresh_token|password|secret|pairing_code|pairingCode|PairingCode|machine_secret|machine_secret_hash|agent_auth_secret)\""\s*:\s*)\""[^\""]*\""",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex JsonMachineIdRegex = new(
        @"(?i)(\""(?:machine_id|machineId|MachineId)\""\s*:\s*)\""([^\""]*)\""",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static string Mask(string? value)
    {
        // Null input comes back as an empty string, never null.
        if (string.IsNullOrEmpty(value))
            return value ?? string.Empty;

        var masked = value.Replace(@"\u0026", "&", StringComparison.Ordinal);
        // Query values end at an ampersand, whitespace or a quote, so only that one parameter's
        // value is replaced.
        masked = QueryMachineIdRegex.Replace(masked, match => match.Groups[1].Value + "=" + MaskMachineId(match.Groups[2].Value));
        masked = QuerySecretRegex.Replace(masked, "$1=***");
        masked = JsonMachineIdRegex.Replace(masked, match => match.Groups[1].Value + "\"" + MaskMachineId(match.Groups[2].Value) + "\"");
        // Only string values are matched, so a key holding a number, null or object keeps its
        // value.
        masked = JsonSecretRegex.Replace(masked, "$1\"***\"");
        return masked;
    }

    public static string MaskMachineId(string? machineId)
    {
        if (string.IsNullOrWhiteSpace(machineId))
            return "";
        var value = machineId.Trim();
        // Ids of 12 characters or fewer are fully hidden. Longer ones keep the first 8 and last 6
        // characters, so a 20-character id shows 8 characters, "...", then 6 characters.
        return value.Length <= 12 ? "***" : value[..8] + "..." + value[^6..];
    }
}
