/*
 * Keeps a user-ordered list of the full paths of the visible files in one folder and stores that
 * order as XML in the menu-order settings folder. Construction loads the saved order and then
 * calls Sync. Sync lists the folder, applies recorded renames, drops entries whose files are gone
 * and appends new files in sorted name order after the existing ones. Only when the merged list
 * differs from the current one does Sync save it and raise Changed. Watcher events, the timer and
 * Update all end in Sync, and the static lock keeps Load, Save and Copy of every instance from
 * overlapping on the settings files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RenvaVex.Common;
using System.Windows.Forms;

namespace TaskbarDockUI.Controls
{

    public class FolderDataSource : IFolderDataSource, IDisposable
    {

        /// <summary>
        /// Setting this does not recompute _FolderSettingsID, so the settings file stays the one
        /// chosen in the constructor.
        /// </summary>
        string _FolderPath;
        public string FolderPath {
            get { return _FolderPath; }
            set { _FolderPath = value; }
        }
        /// <summary>
        /// Names the settings file: the first character of the folder's name, an underscore, then
        /// GenerateMD5 of the full path. It stays empty when the path is empty or DirectoryInfo
        /// throws, and then the file is named just ".xml".
        /// </summary>
        private string _FolderSettingsID = "";
        public string GetRootFolder() { return _FolderPath; }

        /// <summary>
        /// Shared by all instances and by the static Copy, so reads and writes of menu-order files
        /// never interleave.
        /// </summary>
        public static object LoadSaveCopyLock = new object();
        /// <summary>
        /// When this matches an instance's FolderPath, ignoring case, that instance's Save returns
        /// without writing, leaving the file on disk as it is.
        /// </summary>
        public static string FolderNeedsReloading = "";

        public FolderDataSource(string FolderPath, bool EnableUpdating)
        {

            _FolderPath = FolderPath;

            if (FolderPath != "")
            {
                try
                {
                    _FolderSettingsID = new System.IO.DirectoryInfo(FolderPath).Name[0] + "_" + TaskbarDock.Utils.GenerateMD5(FolderPath);
                }
                catch { }
            }

            // Acts as a 250 ms one-shot: the Tick handler disables it before it calls Sync.
            UpdateDelayTimer = new Timer();
            UpdateDelayTimer.Interval = 250;
            UpdateDelayTimer.Tick += new EventHandler(UpdateDelayTimer_Tick);
            UpdateDelayTimer.Enabled = false;


            if (EnableUpdating)
            {
                // Watcher events arrive on pool threads. They are posted to the thread that made
                // this source, where every other Sync runs, so the lists and Changed stay on it.
                WatcherContext = System.Threading.SynchronizationContext.Current ?? new System.Threading.SynchronizationContext();
                Watcher = new System.IO.FileSystemWatcher(FolderPath);
                Watcher.IncludeSubdirectories = true;
                // Subfolders are watched too, so their changes also trigger a Sync, which lists
                // only top-level files and then usually finds no change.
                Watcher.NotifyFilter = (NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite);

                Watcher.Created += new FileSystemEventHandler(Watcher_Created);
                Watcher.Renamed += new RenamedEventHandler(Watcher_Renamed);
                Watcher.Deleted += new FileSystemEventHandler(Watcher_Deleted);

                Watcher.EnableRaisingEvents = EnableUpdating;
               
            }
            // Load must come first so the saved order is the base that Sync merges the listing
            // into. In the other order, Sync would save the plain sorted listing over the stored
            // order before it was read.
            Load();
            Sync();

        }



        /// <summary>
        /// Copies one folder's stored order to another folder's settings file, rewriting the source
        /// folder in each path, e.g. "C:\A\x.lnk" with "C:\A" to "C:\B" becomes "C:\B\x.lnk". The
        /// Replace is case-sensitive, so a path whose prefix differs in case keeps the old folder.
        /// It returns true even when the source has no settings file, and false only when something
        /// throws.
        /// </summary>
        public static bool Copy(string FolderPathSource, string FolderPathDest)
        {
            try
            {
                lock (FolderDataSource.LoadSaveCopyLock)
                {
                    string SourceSettingsID = new System.IO.DirectoryInfo(FolderPathSource).Name[0] + "_" + TaskbarDock.Utils.GenerateMD5(FolderPathSource);
                    string DestSettingsID = new System.IO.DirectoryInfo(FolderPathDest).Name[0] + "_" + TaskbarDock.Utils.GenerateMD5(FolderPathDest);
                    string DataFileOriginal = System.IO.Path.Combine(TaskbarDock.Constants.Directories.SettingsFolders.MenuOrder, SourceSettingsID + ".xml");

                    if (File.Exists(DataFileOriginal))
                    {
                        FolderDataSourceSerializable SettingsObj = (FolderDataSourceSerializable)ObjectSerializer.Deserialize(typeof(FolderDataSourceSerializable), DataFileOriginal);

                        SettingsObj.FolderPath = FolderPathDest;
                        for (int i = 0; i < SettingsObj.Files.Count; i++)
                            SettingsObj.Files[i] = SettingsObj.Files[i].Replace(FolderPathSource, FolderPathDest);
                        string DataFile = System.IO.Path.Combine(TaskbarDock.Constants.Directories.SettingsFolders.MenuOrder, DestSettingsID + ".xml");
                        ObjectSerializer.Serialize(SettingsObj, DataFile);
                    }

                    return true;
                }
            }
            catch { }

            return false;
        }

        private void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            Sync();
        }

        private void Watcher_Deleted(object sender, FileSystemEventArgs e)
        {
            // Posts Sync to the creating thread instead of running it on the watcher's pool
            // thread.
            WatcherContext.Post(delegate { Sync(); }, null);
        }

        /// <summary>
        /// Maps an old full path to a new one. Rename events fill it, and the next Sync reads and
        /// then clears it. A second rename from the same old path overwrites the first entry.
        /// </summary>
        Dictionary<string, string> RecentRenames = new Dictionary<string, string>();
        private void Watcher_Renamed(object sender, RenamedEventArgs e)
        {
            WatcherContext.Post(delegate
            {
                if (RecentRenames.ContainsKey(e.OldFullPath)) RecentRenames.Remove(e.OldFullPath);
                RecentRenames[e.OldFullPath] = e.FullPath;
                Sync();
            }, null);
        }

        private void Watcher_Created(object sender, FileSystemEventArgs e)
        {
            WatcherContext.Post(delegate { Sync(); }, null);
        }

        private void UpdateDelayTimer_Tick(object sender, EventArgs e)
        {
            UpdateDelayTimer.Enabled = false;

            Sync();
        }

        private System.Windows.Forms.Timer UpdateDelayTimer;
        private System.IO.FileSystemWatcher Watcher;
        private System.Threading.SynchronizationContext WatcherContext;

        #region IDisposable Members

        /// <summary>
        /// Stops and releases the watcher and drops all Changed subscribers. Sync calls already
        /// posted to the context can still run, but they raise no event.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (Watcher != null)
            {
                Watcher.EnableRaisingEvents = false;
                Watcher.Dispose();
                Watcher = null;
            }

            ChangedHandlers = null;
        }
        FolderDataSourceChanged ChangedHandlers;
        /// <summary>
        /// Add and remove swap the handler chain with Interlocked.CompareExchange. They retry when
        /// another thread changed the field between the read and the swap, so no subscription made
        /// from another thread is lost.
        /// </summary>
        public event FolderDataSourceChanged Changed
        {
            add
            {
                FolderDataSourceChanged Seen = ChangedHandlers;
                FolderDataSourceChanged Expected;
                do
                {
                    Expected = Seen;
                    FolderDataSourceChanged Combined = (FolderDataSourceChanged)System.Delegate.Combine(Expected, value);
                    Seen = System.Threading.Interlocked.CompareExchange(ref ChangedHandlers, Combined, Expected);
                }
                while ((object)Seen != (object)Expected);
            }
            remove
            {
                FolderDataSourceChanged Seen = ChangedHandlers;
                FolderDataSourceChanged Expected;
                do
                {
                    Expected = Seen;
                    FolderDataSourceChanged Removed = (FolderDataSourceChanged)System.Delegate.Remove(Expected, value);
                    Seen = System.Threading.Interlocked.CompareExchange(ref ChangedHandlers, Removed, Expected);
                }
                while ((object)Seen != (object)Expected);
            }
        }
        void IFolderDataSource.Update() 
        {
            Sync();
        }
        #endregion
        /// <summary>
        /// Full paths in display order. This is what Save writes and what Sync merges into, and
        /// GetList hands out only a copy of it.
        /// </summary>
        private List<string> _FileList = new List<string>();
        public List<string> GetList()
        {
            return new List<string>(_FileList);
        }
        public void Sync()
        {


            List<string> FileList = new List<string>();

            try
            {
                // If listing fails, for example because the folder is unreachable, nothing is
                // synced, so the saved order is kept for when it can be listed again.
                FileInfo[] FileInfoThings = new DirectoryInfo(_FolderPath).GetFiles();

                foreach (FileInfo fil in FileInfoThings)
                {
                    // Skips desktop.ini and hidden or system files. GetFiles returns no
                    // subfolders.
                    if (fil.Name.ToLower() == "desktop.ini") continue;
                    if ((fil.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden) continue;
                    if ((fil.Attributes & FileAttributes.System) == FileAttributes.System) continue;
                    FileList.Add(fil.Name);
                }
            }
            catch { return; }

            // Sorting by name before adding the folder keeps the combined paths in name order, and
            // new files are appended in that order.
            FileList.Sort();

            for (int i = 0; i < FileList.Count; i++) FileList[i] = System.IO.Path.Combine(_FolderPath, FileList[i]);

            List<string> ResyncedList = new List<string>(_FileList);

            // Renames are applied, ignoring case, before the deletion pass, so a renamed file
            // keeps its place instead of being dropped and re-added at the end. For example, with
            // [a, b, c] and b renamed to z, the list becomes [a, z, c], not [a, c, z].
            for (int i = 0; i < ResyncedList.Count; i++)
            {
                foreach (KeyValuePair<string, string> kvp in RecentRenames)
                {
                    if (ResyncedList[i].ToLower() == kvp.Key.ToLower()) ResyncedList[i] = kvp.Value;
                }
            }
            // Cleared on every Sync that gets this far, whether or not any entry matched.
            RecentRenames = new Dictionary<string, string>();

            // Iterates over a copy because the loop removes items from ResyncedList. Only the
            // first match, ignoring case, is removed.
            foreach (string FileName in new List<string>(ResyncedList))
            {
                if (!TaskbarDock.Utils.ListsContainsCaseInsensitive(FileList, FileName))
                {
                    for (int i = 0; i < ResyncedList.Count; i++)
                    {
                        if (ResyncedList[i].ToLower() != FileName.ToLower())
                        {
                            continue;
                        }
                        ResyncedList.RemoveAt(i);
                        break;
                    }

                }
            }
            foreach (string FileName in FileList)
            {
                if (!TaskbarDock.Utils.ListsContainsCaseInsensitive(ResyncedList, FileName)) ResyncedList.Add(FileName);
            }



            // If ListsEqual reports no difference, nothing is saved and Changed is not raised.
            if (TaskbarDock.Utils.ListsEqual(_FileList, ResyncedList))
            {

                TaskbarDock.TraceLog.WriteLine("FLYOUTDATASOURCE: NO CHANGES (" + _FileList.Count + " items, in " + FolderPath + ")");
                return;
            }
            else
            {

                TaskbarDock.TraceLog.WriteLine("FLYOUTDATASOURCE: UPDATE (" + _FileList.Count + " items, in " + FolderPath + ")");

                _FileList = ResyncedList;

                Save();

                // Raised after _FileList is replaced and saved, so handlers that call GetList see
                // the new order.
                if (ChangedHandlers != null) ChangedHandlers(this);
            }

        }

        /// <summary>
        /// Stores the caller's order and saves it. Sync then reconciles it with the folder: it
        /// drops missing files and appends unlisted ones, and only if that alters the list does it
        /// save again and raise Changed.
        /// </summary>
        public void SetOrdering(List<string> FileListOrdered)
        {
            if (TaskbarDock.Utils.ListsEqual(_FileList, FileListOrdered)) return;
            _FileList = new List<string>(FileListOrdered);
            Save();
            Sync();
        }

        private string GetDataFileName()
        {
            return System.IO.Path.Combine(TaskbarDock.Constants.Directories.SettingsFolders.MenuOrder, _FolderSettingsID + ".xml");
        }

        public void Reload()
        {
            Load();
            Sync();
        }

        /// <summary>
        /// Replaces _FileList with the deserialized list. A missing, unreadable or null settings
        /// file leaves the current list unchanged.
        /// </summary>
        private void Load()
        {
            lock (FolderDataSource.LoadSaveCopyLock)
            {
                string DataFile = GetDataFileName();
                try
                {
                    if (File.Exists(DataFile))
                    {
                        FolderDataSourceSerializable SettingsObj = (FolderDataSourceSerializable)ObjectSerializer.Deserialize(typeof(FolderDataSourceSerializable), DataFile);
                        if (SettingsObj != null) _FileList = SettingsObj.Files;
                    }
                }
                catch { }
            }
        }
        private void Save()
        {

            lock (FolderDataSource.LoadSaveCopyLock)
            {
                try
                {
                    if (FolderDataSource.FolderNeedsReloading.ToLower() == FolderPath.ToLower())
                        return;
                    // Creates the settings folder on first save so Serialize has a place to write.
                    if (!System.IO.Directory.Exists(TaskbarDock.Constants.Directories.SettingsFolders.MenuOrder))
                        System.IO.Directory.CreateDirectory(TaskbarDock.Constants.Directories.SettingsFolders.MenuOrder);
                    string DataFile = GetDataFileName();
                    FolderDataSourceSerializable SettingsObj = new FolderDataSourceSerializable();
                    SettingsObj.FolderPath = FolderPath;
                    SettingsObj.Files = _FileList;

                    ObjectSerializer.Serialize(SettingsObj, DataFile);

                }
                catch { }
            }

        }

    }

}
