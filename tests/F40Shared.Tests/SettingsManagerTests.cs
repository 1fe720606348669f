/*
 * Checks that Load without a settings file gives the default capture and X-ray values, and that
 * values passed to Save come back from the next Load.
 */
using System;
using System.IO;
using F40Shared;
using Xunit;

public class SettingsManagerTests
{
    [Fact]
    public void SavedSettingsLoadBack_AndNoFileGivesDefaults()
    {
        // The defaults assertions rely on deleting this file before the first Load; it is deleted
        // again once the saved values have been read back.
        string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "F40Demo.settings.json");
        File.Delete(file);

        var defaults = SettingsManager.Load();
        Assert.Equal(1, defaults.Capture.EnableLog);
        Assert.Equal(3, defaults.Capture.LogLevel);
        Assert.Equal(1, defaults.Capture.LogMedia);
        Assert.Equal(100, defaults.Xray.UGy);

        defaults.Capture.NumFrame = 7;
        defaults.Capture.ImageFileFolder = "images-here";
        defaults.Xray.KVp = 65;
        SettingsManager.Save(defaults);

        var loaded = SettingsManager.Load();
        File.Delete(file);
        Assert.Equal(7, loaded.Capture.NumFrame);
        Assert.Equal("images-here", loaded.Capture.ImageFileFolder);
        Assert.Equal(65, loaded.Xray.KVp);
    }
}
