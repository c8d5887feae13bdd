/*
 * Loads plugin assemblies from the application folder, then picks at most one flyout plugin and
 * one tasklet plugin for each taskbar item that appears, and attaches them as popups. Start must
 * run before items arrive, because it fills the shared extension dictionary and also subscribes to
 * ItemAdded. Judging runs on thread pool threads, one item at a time under JudgingLock, over a
 * snapshot of that dictionary. Popup creation then runs on the UI thread under PopupCreationLock.
 * Later link changes are pushed to popups that support updating, and Stop asks each loaded plugin
 * to shut down.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using TaskbarDock.API;
using static TaskbarDock.ShellIntegrationInterface;
using System.IO;
using System.Reflection;
using System.Threading;

namespace TaskbarDockUI
{
    public static class ExtensionsManager
    {
        /// <summary>
        /// Holds file names, not full paths, that were already tried, so a repeated LoadExtensions
        /// call skips a DLL even if it failed to load the first time.
        /// </summary>
        static List<String> AttemptedLoads = new List<String>();
        /// <summary>
        /// Loaded plugins keyed by DLL file name; a file is added only if it yielded an instance.
        /// </summary>
        static Dictionary<String, ITaskbarExtension> ExtensionsList = new Dictionary<String, ITaskbarExtension>();
        static object JudgingLock = new object(), PopupCreationLock = new object();

        public static void Start()
        {
            LoadExtensions();

            TaskbarList.ItemAdded += new ItemChangedHandler(TaskbarList_ItemAdded);
        }

        public static void Stop()
        {
            ShutdownExtensions();
        }

        private static void LoadExtensions()
        {
            try
            {
                DirectoryInfo Info = new DirectoryInfo(TaskbarDock.Utils.CurrentFolder);
                // Only *.dll files directly in the current folder are scanned. An exception from
                // the directory listing ends the scan and is only logged; per-file load failures
                // are handled inside AttemptLoadExtension and don't stop the loop.
                foreach (FileInfo Finfo in Info.GetFiles("*.dll"))
                {
                    if (AttemptedLoads.Contains(Finfo.Name))
                        continue; // Already attempted to load this file
                    // The name is recorded before the load attempt, so a failing file is not
                    // retried and the Add below never meets a duplicate key.
                    AttemptedLoads.Add(Finfo.Name);

                    ITaskbarExtension Ext = AttemptLoadExtension(Finfo.FullName);
                    if (Ext != null)
                        ExtensionsList.Add(Finfo.Name, Ext);
                }
            }
            catch (Exception ex)
            {
                TaskbarDock.TraceLog.WriteLine("Error enumerating directory enumerating plugins: " + ex.Message);
            }
        }

        private static void ShutdownExtensions()
        {
            // Each plugin's Shutdown is wrapped separately, so a plugin that throws is logged and
            // the remaining plugins are still shut down.
            foreach (KeyValuePair<String, ITaskbarExtension> Pair in ExtensionsList)
            {
                try
                {
                    Pair.Value.Shutdown();
                }
                catch (Exception ex)
                {
                    TaskbarDock.TraceLog.WriteLine("Exception while shutting down plugin '" + Pair.Key + "': " + ex.Message);
                }
            }
        }
        
        /// <summary>
        /// Returns null when the assembly can't be loaded or has no public, non-abstract type
        /// implementing ITaskbarExtension; errors are logged, not thrown.
        /// </summary>
        private static ITaskbarExtension AttemptLoadExtension(String Path)
        {
            ITaskbarExtension ExtractedExtension = null;

            try
            {
                Assembly LoadedAssembly = Assembly.LoadFrom(Path);
                Type[] Types = LoadedAssembly.GetTypes();
                
                // Enumerate all exported types looking for a type implementing
                // the ITaskbarExtension interface.
                foreach (Type CurrentType in Types)
                {
                    // IsPublic is false for nested types, so only top-level public concrete
                    // classes are candidates.
                    if (CurrentType.IsAbstract || !CurrentType.IsPublic)
                        continue; // Ignore non-public and non-instantiable classes
                    
                    // If we find an interface inheriting from ITaskbarExtension,
                    //  then we use it.
                    Type Found = CurrentType.GetInterface("TaskbarDock.API.ITaskbarExtension", true);
                    // The loop doesn't stop at a match. Every qualifying type is constructed
                    // through its parameterless constructor, and when several types qualify, the
                    // instance made for the last one enumerated is returned.
                    if (Found != null)
                    {
                        ExtractedExtension = (ITaskbarExtension)Activator.CreateInstance(CurrentType);
                    }
                }
            }

            catch (Exception ex)
            {
                TaskbarDock.TraceLog.WriteLine("Error while loading extension '" + Path + "': " + ex.Message);
            }

            return ExtractedExtension;
        }


        // ---------------------- Extension Loading/Unloading ---------------------------

        private static void TaskbarList_ItemAdded(TaskbarItem Item)
        {
            // Spacers never get plugins or pin and link handlers.
            if (Item.IsSpacer) return;

            ThreadPool.QueueUserWorkItem(LoadExtensionsForIcon, Item);
            // Judging runs again when the item becomes pinned and still has room (fewer than two
            // popups). For example, an item pinned after it first appeared can then gain a
            // tasklet, which needs a pinned link.
            Item.IsPinnedChanged += delegate(TaskbarItem Item1) {
                if (Item.IsPinned && Item.GetAllPopups().Count < 2)
                    ThreadPool.QueueUserWorkItem(LoadExtensionsForIcon, Item);
            };
            Item.BinnedLinksChanged += new ItemChangedHandler(Item_BinnedLinksChanged);
        }

        private static void LoadExtensionsForIcon(Object State)
        {
            TaskbarDock.Error.RunWithErrorLogging(LoadExtensionsForIconInternal, State);
        }
        
        private static void LoadExtensionsForIconInternal(Object State)
        {
            // JudgingLock makes judging for different items run one at a time, so this code never
            // calls JudgeApplicability on plugins concurrently.
            lock (JudgingLock)
            {
                try
                {
                    // Failures of these thread setup calls are swallowed so judging still goes
                    // ahead.
                    Thread.CurrentThread.SetApartmentState(ApartmentState.STA);
                }
                catch
                {
                }
                
                try
                {
                    Thread.CurrentThread.IsBackground = true;
                }
                catch
                {
                }
                
                TaskbarItem Item = (TaskbarItem)State;
                // Items that were removed, or that already hold two popups (the most this code
                // adds), are skipped before any plugin is consulted.
                if (Item.WasRemoved) return;
                if (Item.GetAllPopups().Count >= 2) return;
            
                // This local copy shadows the static field, so the loop is not disturbed if the
                // shared dictionary changes meanwhile.
                Dictionary<String, ITaskbarExtension> ExtensionsList = new Dictionary<string, ITaskbarExtension>(ExtensionsManager.ExtensionsList);

                String SelectedBinExtensionName = "";
                ITaskbarExtension SelectedBinExtension = null;
                // TotallyNo is the starting bar. A plugin is picked only if its applicability
                // compares strictly greater than the best so far, so on a tie the plugin met first
                // in dictionary order keeps the slot.
                ExtensionApplicability SelectedBinApplic = ExtensionApplicability.TotallyNo;

                String SelectedTaskletExtensionName = "";
                ITaskbarExtension SelectedTaskletExtension = null;
                ExtensionApplicability SelectedTaskletApplic = ExtensionApplicability.TotallyNo;

                foreach (KeyValuePair<String, ITaskbarExtension> Pair in ExtensionsList)
                {
                    try
                    {
                        ExtensionApplicability Applic = Pair.Value.JudgeApplicability(Item.Title, Item.PinnedLink, Item.BinnedLinks);
                        if (Applic == ExtensionApplicability.TotallyNo) continue;

                        if (Pair.Value.Type == ExtensionType.Flyout && Applic > SelectedBinApplic)
                        {
                            SelectedBinExtension = Pair.Value;
                            SelectedBinExtensionName = Pair.Key;
                            SelectedBinApplic = Applic;
                        }
                        
                        if (Pair.Value.Type == ExtensionType.Tasklet && Applic > SelectedTaskletApplic)
                        {
                            // A tasklet is chosen only for pinned items whose pinned link has a
                            // non-empty path; for other items, tasklet plugins are judged but
                            // never selected.
                            if (Item.IsPinned && Item.PinnedLink.LinkPath != "")
                            {
                                SelectedTaskletExtension = Pair.Value;
                                SelectedTaskletExtensionName = Pair.Key;
                                SelectedTaskletApplic = Applic;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A plugin that throws while being judged is logged and left out, and the
                        // rest are still judged.
                        TaskbarDock.TraceLog.WriteLine("Exception while judging applicbility of plugin '" + Pair.Key + "': " + ex.Message);
                    }
                }
                
                // Instantiation and AddPopup run inside the delegate passed to BeginInvokeUI, not
                // on the judging thread.
                TaskbarDock.ShellIntegrationInterface.BeginInvokeUI(new MethodInvoker(delegate()
                {
                    lock (PopupCreationLock)
                    {
                        try
                        {
                        // Counts are checked again because another run for the same item may have
                        // added popups since judging. One existing popup drops the bin choice, and
                        // two drop both; for example, an item with one popup can then gain only a
                        // tasklet.
                        if (Item.GetAllPopups().Count >= 1) SelectedBinExtension = null;
                        if (Item.GetAllPopups().Count >= 2) SelectedTaskletExtension = null;

			IFlyout BinPopup = null, TaskletPopup = null;
			if (SelectedBinExtension != null)
			BinPopup = SelectedBinExtension.Instantiate(Item.Title, Item.PinnedLink, Item.BinnedLinks);
                        if (SelectedTaskletExtension != null)
                            TaskletPopup = SelectedTaskletExtension.Instantiate(Item.Title, Item.PinnedLink, Item.BinnedLinks);
                            
                        // The bin popup is added with true and the tasklet popup with false.
                        if (BinPopup != null)
                            Item.AddPopup(BinPopup, true);
                        if (TaskletPopup != null)
                            Item.AddPopup(TaskletPopup, false);
                        }
                        catch(Exception Ex) {
                            TaskbarDock.TraceLog.WriteLine("ERROR CREATING POPUP: " + Ex.Message + Ex.StackTrace);
                        }
                    }
                }));
            }
        }
        
        static void Item_BinnedLinksChanged(TaskbarItem Item)
        {
            UpdateShortcuts(Item);
        }
        
        private static void UpdateShortcuts(TaskbarItem Item)
        {
            // Only popups implementing IFlyoutUpdatable receive the new title, pinned link and
            // binned links; other popups keep what they were instantiated with.
            foreach (IFlyout Popup in Item.GetAllPopups())
            {
                if (Popup is IFlyoutUpdatable)
                    ((IFlyoutUpdatable)Popup).UpdateShortcuts(Item.Title, Item.PinnedLink, Item.BinnedLinks);
            }
        }
    }
}
