using System.Text.Json;
using IxriNex.Common;
using IxriNex.CommonBase;

namespace IxriNex.Tests;

/// <summary>
/// The licence and trial rules. No test makes a registration code or an extension key: the
/// accepting paths are left untested on purpose.
/// </summary>
public class LicenseTests
{
    [Fact]
    public async Task ExpiredTrial_WithoutValidCode_KeepsTheBridgeDown()
    {
        Settings.LicenseHashes = [new string('0', 64)];
        try
        {
            await using var run = await ServiceRun.StartAsync(prepare: () => LicenseManager.TestDate(DateTime.Now.AddDays(-40)));
            await run.Reaches("AwaitingLicenseConfirmation");
            var license = ((JsonElement)(await run.Send("LicenseStatus")).Data).Deserialize<WsLicenseInfo>();
            Assert.True(license.TrialExpired);
            Assert.Equal(0, license.TrialDaysLeft);

            // A radio whose serial matches no code does not start the bridge, nor does Start.
            Assert.Contains("SN-UNLICENSED", await run.Discover("SN-UNLICENSED"));
            Assert.False(Settings.LicenseValid);
            await run.Send("Start");
            Assert.Equal("AwaitingLicenseConfirmation", (await run.Send("Status")).State);
            Assert.Null(await ServiceRun.PgxlBanner());
        }
        finally
        {
            Settings.LicenseHashes = [];
        }
    }

    [Fact]
    public void Trial_CountsThirtyOneDaysFromTheFirstRun()
    {
        PrivateFolder.Empty();
        var firstRun = new DateTime(2026, 12, 14, 9, 0, 0);

        Assert.Equal(31, LicenseManager.TestDate(firstRun));
        Assert.Equal(21, LicenseManager.TestDate(firstRun.AddDays(10)));
        Assert.Equal(0, LicenseManager.TestDate(firstRun.AddDays(31)));
        Assert.Equal(-2, LicenseManager.TestDate(firstRun.AddDays(32)));
        // A clock set back before the first run counts as expired too.
        Assert.Equal(-3, LicenseManager.TestDate(firstRun.AddDays(-1)));
        Assert.Equal(-1, LicenseManager.TestDate(default));
    }

    [Theory]
    [InlineData("")]
    [InlineData("not a key")]
    [InlineData("3230323631323134534E2D3100000000")]
    public void MalformedExtensionKey_IsRefused_AndLeavesTheTrialAsItIs(string key)
    {
        PrivateFolder.Empty();
        var today = new DateTime(2026, 12, 14);
        LicenseManager.TestDate(today.AddDays(-40));

        Assert.False(TrialExtensionKey.TryParse(key, out _, out _));
        Assert.False(LicenseManager.ExtendTrial(key, "SN-1", today));
        Assert.Equal(-2, LicenseManager.TestDate(today));
    }
}
