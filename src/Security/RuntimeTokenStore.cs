using System.Security.Cryptography;
using System.Text.Json;
using SellerBot.Agent.Config;

namespace SellerBot.Agent.Security;

public sealed class RuntimeTokenStore
{
    private readonly Paths _paths;

    public RuntimeTokenStore(Paths paths)
    {
        _paths = paths;
    }

    /// <summary>
    /// The first load makes the identity and writes it, so the machine keeps one id across runs. A
    /// file that cannot be read or parsed throws to the caller.
    /// </summary>
    public RuntimeTokenIdentity Load()
    {
        if (File.Exists(_paths.RuntimeTokenFile))
        {
            return JsonSerializer.Deserialize<RuntimeTokenIdentity>(File.ReadAllText(_paths.RuntimeTokenFile), JsonDefaults.Options)
                ?? throw new InvalidDataException("Runtime token file holds no identity.");
        }

        var identity = new RuntimeTokenIdentity(
            Guid.NewGuid().ToString(),
            Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant());
        Directory.CreateDirectory(Path.GetDirectoryName(_paths.RuntimeTokenFile)!);
        File.WriteAllText(_paths.RuntimeTokenFile, JsonSerializer.Serialize(identity, JsonDefaults.Options));
        return identity;
    }
}
