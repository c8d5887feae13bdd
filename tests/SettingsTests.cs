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
    public void ErrorLogStaysReadableAfterItIsTrimmed()
    {
        string Log = TaskbarDock.Error.ErrorPath;
        byte[] Kept = System.IO.File.Exists(Log) ? System.IO.File.ReadAllBytes(Log) : null;
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Log));
        try
        {
            // Over 10 MiB and 4000 lines, so the start's trim cuts it down.
            System.IO.File.WriteAllLines(Log, System.Linq.Enumerable.Repeat(new string('x', 200), 60000));
            TaskbarDock.Error.TrimLog();
            TaskbarDock.Error.Log("Trimmed", "caf\u00e9", null);
            string[] Lines = System.IO.File.ReadAllLines(Log);
            Assert.Equal(new string('x', 200), Lines[0]);
            Assert.Contains("Message:\tcaf\u00e9", Lines);
        }
        finally
        {
            if (Kept != null) System.IO.File.WriteAllBytes(Log, Kept); else System.IO.File.Delete(Log);
        }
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
