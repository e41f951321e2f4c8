/*
 * Checks that SensitiveDataMasker replaces secret values with *** in both query strings and JSON
 * text, and that machine ids keep their ends only when they are long enough.
 */
using SellerBot.Agent.Logging;

namespace SellerBot.Agent.Tests;

public sealed class SensitiveDataMaskerTests
{
    [Fact]
    public void MasksQueryAndJsonSecretsWhole()
    {
        Assert.Equal("ws://h/?signature=***&timestamp=1&token=***", SensitiveDataMasker.Mask("ws://h/?signature=abc&timestamp=1\\u0026token=xyz"));
        Assert.Equal("""{"machine_secret": "***","PairingCode":"***","other":"v"}""", SensitiveDataMasker.Mask("""{"machine_secret": "s3cr3t","PairingCode":"123","other":"v"}"""));
    }

    [Fact]
    public void KeepsTheEndsOfLongMachineIdsAndHidesShortOnes()
    {
        // A long id keeps its first eight and last six characters. The short id below is hidden
        // entirely, and blank input gives an empty string.
        Assert.Equal("machine_id=12345678...abcdef&x=1", SensitiveDataMasker.Mask("machine_id=12345678-0000-abcdef&x=1"));
        Assert.Equal("""{"MachineId":"***"}""", SensitiveDataMasker.Mask("""{"MachineId":"short-id"}"""));
        Assert.Equal("", SensitiveDataMasker.MaskMachineId("  "));
    }
}
