using System;
using RenvaVex.Common;
using TaskbarDock;
using TaskbarDockUI.Services;
using TaskbarDockUI.Services.Activation;
using Xunit;

public class SettingsTests
{
    [Fact]
    public void SettingsStorageRoundTripsThroughItsFile()
    {
        // The program makes the folder before it opens settings (ShellIntegrationInterface).
        System.IO.Directory.CreateDirectory(TaskbarDock.Constants.Directories.SettingsFolders.TaskbarPinnedAppSettings);
        SettingsStorage Store = SettingsStorage.OpenSettings("RoundTrip" + Guid.NewGuid().ToString("N"));
        Store.Set("Count", 5);
        Store.Set("Name", "bin");
        Store.Save();
        SettingsStorage Loaded = (SettingsStorage)ObjectSerializer.Deserialize(typeof(SettingsStorage), Store.XmlPath);
        Assert.Equal(5, Loaded.Get("Count", 0));
        Assert.Equal("bin", Loaded.Get("Name", ""));
        Assert.Equal(7, Loaded.Get("Missing", 7));
    }

    [Fact]
    public void UsageDataRoundTripsThroughItsSavedString()
    {
        TaskbarDock.Settings.InstallKey = "guid";
        UsageData Data = new UsageData { Date = "1/1/2000", NBins = 3, NBinClicks = 4, NAeroPeekClicks = 5, TMouseInBin = 6 };
        string Saved = BinsWeb.Encryption.DecryptDES(Data.ToString(false), Keys.Activation_PublicSymetricalEncryptionKey_FirstPass);
        UsageData Back = new UsageData(Saved);
        Assert.Equal("guid", Back.GUID);
        Assert.Equal(3u, Back.NBins);
        Assert.Equal(4u, Back.NBinClicks);
        Assert.Equal(5u, Back.NAeroPeekClicks);
        Assert.Equal(6u, Back.TMouseInBin);
    }
}
