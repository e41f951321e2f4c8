/*
 * Keeps one 32-byte random secret per user on disk, encrypted with Windows DPAPI. The first call
 * creates and saves it, and later calls decrypt the saved file.
 */
using System.Security.Cryptography;
using SellerBot.Agent.Config;

namespace SellerBot.Agent.Security;

public sealed class DeviceSecretStore
{
    private readonly Paths _paths;

    public DeviceSecretStore(Paths paths)
    {
        _paths = paths;
    }

    public byte[] LoadOrCreateSecret()
    {
        if (File.Exists(_paths.SecretFile))
        {
            // With CurrentUser scope, only the Windows user account that wrote the file can
            // decrypt it.
            return ProtectedData.Unprotect(File.ReadAllBytes(_paths.SecretFile), null, DataProtectionScope.CurrentUser);
        }

        var secret = RandomNumberGenerator.GetBytes(32);
        var protectedBytes = ProtectedData.Protect(secret, null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(_paths.SecretFile, protectedBytes);
        return secret;
    }
}
