/*
 * Reports the host name and OS; off Windows, the OS is the PlatformID enum name.
 */
using System;

namespace SellerBot.Agent.Security;

public sealed class MachineFingerprint
{
    public string Hostname => Environment.MachineName;

    public string Os => OperatingSystem.IsWindows() ? "Windows" : Environment.OSVersion.Platform.ToString();
}
