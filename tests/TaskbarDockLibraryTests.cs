using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using TaskbarDockUI.Controls;
using Xunit;

public class TaskbarDockLibraryTests
{
    /// <summary>
    /// Runs what is posted to it on the thread that takes it, as a UI thread's context does. (Mono's
    /// Windows Forms context posts to the first thread that made one, whichever test that was.)
    /// </summary>
    private sealed class QueueContext : SynchronizationContext
    {
        public readonly BlockingCollection<Action> Posted = new BlockingCollection<Action>();
        public override void Post(SendOrPostCallback Callback, object State) { Posted.Add(() => Callback(State)); }
    }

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
            QueueContext Context = new QueueContext();
            SynchronizationContext.SetSynchronizationContext(Context);
            using (FolderDataSource Watched = new FolderDataSource(Folder, true))
            {
                int ChangedOn = 0;
                Watched.Changed += delegate { ChangedOn = Thread.CurrentThread.ManagedThreadId; };
                File.WriteAllText(Path.Combine(Folder, "d.lnk"), "");
                for (Action Next; ChangedOn == 0 && Context.Posted.TryTake(out Next, 10000); ) Next();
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
