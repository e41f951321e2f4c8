/*
 * Thin layer over the runtime token store: Load returns its identity unchanged and LoadOrCreate
 * reshapes it into an IdentityRecord.
 */
namespace SellerBot.Agent.Security;

public sealed class DeviceIdentity
{
    private readonly RuntimeTokenStore _runtimeTokenStore;

    public DeviceIdentity(RuntimeTokenStore runtimeTokenStore)
    {
        _runtimeTokenStore = runtimeTokenStore;
    }

    public RuntimeTokenIdentity Load()
    {
        return _runtimeTokenStore.Load();
    }

    public IdentityRecord LoadOrCreate()
    {
        var identity = Load();
        // The machine id fills both id slots, and CreatedAt is always the Unix epoch.
        return new IdentityRecord(identity.MachineId, identity.AgentAuthSecret, identity.MachineId, DateTimeOffset.UnixEpoch);
    }
}
