/*
 * Checks that with FakeTrigger set, Init returns false and Fire for device 1 returns false.
 */
using F40Shared;
using Xunit;

public class XrayTests
{
    [Fact]
    public void FakeTrigger_WithoutF40EngLib_FailsInit_AndRefusesToFire()
    {
        var settings = new AppSettings();
        settings.Xray.FakeTrigger = true;
        var xray = new Xray(settings);

        Assert.False(xray.Init());
        Assert.False(xray.Fire(1));
    }
}
