using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using TaskbarDockUI.Controls;
using Xunit;

public class TaskbarDockLibraryTests
{
    [Fact]
    public void FolderDataSourceKeepsItsOrderAndSyncsOnItsOwnThread()
    {
        string Folder = Path.Combine(Path.GetTempPath(), "Order" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        foreach (string Name in new[] { "a.lnk", "b.lnk", "c.lnk" }) File.WriteAllText(Path.Combine(Folder, Name), "");
        List<string> Order = new List<string> { Path.Combine(Folder, "c.lnk"), Path.Combine(Folder, "a.lnk"), Path.Combine(Folder, "b.lnk") };

        SynchronizationContext Old = SynchronizationContext.Current;
        try
        {
            // A custom order outlives a Sync while the folder cannot be listed.
            FolderDataSource Source = new FolderDataSource(Folder, false);
            Source.SetOrdering(Order);
            Directory.Move(Folder, Folder + ".away");
            Source.Sync();
            Directory.Move(Folder + ".away", Folder);
            Source.Sync();
            Assert.Equal(Order, Source.GetList());

            // A file created in a watched folder is synced, and Changed raised, on the thread that made the source.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            using (FolderDataSource Watched = new FolderDataSource(Folder, true))
            {
                int ChangedOn = 0;
                Watched.Changed += delegate { ChangedOn = Thread.CurrentThread.ManagedThreadId; };
                File.WriteAllText(Path.Combine(Folder, "d.lnk"), "");
                for (DateTime End = DateTime.Now.AddSeconds(10); ChangedOn == 0 && DateTime.Now < End; Thread.Sleep(20))
                    Application.DoEvents();
                Assert.Equal(Thread.CurrentThread.ManagedThreadId, ChangedOn);
                Order.Add(Path.Combine(Folder, "d.lnk"));
                Assert.Equal(Order, Watched.GetList());
            }
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(Old);
            Directory.Delete(Folder, true);
        }
    }
}
