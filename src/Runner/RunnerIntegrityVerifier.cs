using System.Security.Cryptography;

namespace SellerBot.Agent.Runner;

public static class RunnerIntegrityVerifier
{
    /// <summary>
    /// A runner started directly is trusted only when its SHA-256 matches the hex digest in
    /// "&lt;runnerPath&gt;.sha256". The digest is the first word of that file, so sha256sum output
    /// works as it is.
    /// </summary>
    public static void EnsureTrustedRunner(string runnerPath)
    {
        var digestFile = runnerPath + ".sha256";
        if (!File.Exists(digestFile))
            throw new InvalidOperationException("Runner integrity digest not found: " + digestFile);

        var expected = File.ReadAllText(digestFile).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        using var stream = File.OpenRead(runnerPath);
        var actual = Convert.ToHexString(SHA256.HashData(stream));
        if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Runner integrity check failed: " + runnerPath);
    }
}
