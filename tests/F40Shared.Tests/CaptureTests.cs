/*
 * Checks that the strobe X-ray-ready callback raises ManualFire only when FireType is 1, and that
 * FireType 0 takes the path that fires through Xray without raising it.
 */
using System;
using F40Shared;
using Xunit;

public class CaptureTests
{
    [Theory]
    [InlineData(1, true)]    // manual: the user fires through Fire X-Ray
    [InlineData(0, false)]   // automatic: the application fires itself
    public void XrayReady_RaisesManualFire_OnlyForManualFireType(int fireType, bool raised)
    {
        var settings = new AppSettings();
        settings.Capture.TriggerType = 1;
        settings.Capture.LightSource = 1;
        settings.Capture.FireType = fireType;
        var capture = new Capture(settings, new Xray(settings));
        bool manualFire = false;
        capture.ManualFire += () => manualFire = true;

        // StartCapture is never called, so _devId stays 0; the manual branch returns before
        // touching the device.
        capture.HandleSeqXrayReady(1, IntPtr.Zero);

        Assert.Equal(raised, manualFire);
    }
}
