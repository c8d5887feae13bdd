using System;
using System.Collections.Generic;
using System.Windows.Forms;
using TaskbarDock.ShellIntegration;


namespace TaskbarDock
{
	public static partial class ShellIntegrationInterface
	{
		/// <summary>Provides access to popups and setting items</summary>
		public static partial class PopupsAndSettings
		{
			/// <summary>Occurs when the Aero Peek popup item has changed</summary>
			public static event EventHandler PopupItemChanged2;

			/// <summary>Occurs when the Aero Peek popup opacity or offset settings have changed</summary>
			public static event EventHandler PopupItemInfoChanged2;

			/// <summary>Occurs when the Aero Peek popup should take focus</summary>
			public static event EventHandler PopupItemRecievedFocus;

			/// <summary>Occurs when the native language settings popup item has changed</summary>
			public static event EventHandler SettingsItemChanged;

			/// <summary>Occurs when the native language settings popup opacity or parent bounds settings have changed</summary>
			public static event EventHandler SettingsItemInfoChanged;

			/// <summary>Occurs when the native language settings popup should take focus</summary>
			public static event EventHandler SettingsItemRecievedFocus;

			/// <summary>Occurs when the order of freqeunt links binned items has changed</summary>
			public static event MethodInvoker BinnedLinkOrderChanged;

			public static string PopupItemTitle
			{
				get
				{
					if (ShellIntegrationInterface.TaskbarItem.LastDismissWasDueToEscape) return "";
					else return Data.TaskbarListPopupItem;
				}
			}

			public static int PopupItemOffset
			{
				get
				{
					return Data.TaskbarPopupItemOffset;
				}
			}

			public static double PopupItemOpacity
			{
				get
				{
					return Math.Min(1, Data.TaskbarPopupItemOpacity);
				}
			}

			public static double SettingsItemOpacity
			{
				get
				{
					return Math.Min(1, Data.TaskbarSettingsItemOpacity);
				}
			}

			static PopupsAndSettings()
			{
				//The Popup item title has changed.
				Notifications.TaskbarListPopupItemChanged += delegate
				{
					TraceLog.WriteLine("BINNY/UI: UPDATE POPUPITEM: " + Data.TaskbarPopupItemOpacity + " / " + Data.TaskbarListPopupItem);
					if (_PopupItemTitle == Data.TaskbarListPopupItem)
						return;

					_PopupItemTitle = Data.TaskbarListPopupItem;
					if (PopupItemChanged != null)
						PopupItemChanged(new object(), new EventArgs());
					if (PopupItemChanged2 != null)
						PopupItemChanged2(new object(), new EventArgs());

					if (WatchForEscapePress != null)
						WatchForEscapePress.Enabled = _PopupItemTitle.Trim() != "";
				};

				//The Popup item opacity or offset has changed.
				//If the Popup Item was hidden and the opacity rises above 1 - we need to reset focus
				Notifications.TaskbarListPopupItemInfoChanged += delegate
				{
					TraceLog.WriteLine("BINNY/UI: UPDATE OPACITY: " + Data.TaskbarPopupItemOpacity + " / " + Data.TaskbarListPopupItem);
					if ((_PopupItemOffset == Data.TaskbarPopupItemOffset) && (_PopupItemOpacity == Data.TaskbarPopupItemOpacity)) return;

					bool SettingFocus = (Data.TaskbarPopupItemOpacity > 1) && (_PopupItemOpacity <= 1);
					_PopupItemOffset = Data.TaskbarPopupItemOffset;
					_PopupItemOpacity = Data.TaskbarPopupItemOpacity;

					if (PopupItemInfoChanged != null)
						PopupItemInfoChanged(new object(), new EventArgs());
					if (PopupItemInfoChanged2 != null)
						PopupItemInfoChanged2(new object(), new EventArgs());

					if (SettingFocus && PopupItemRecievedFocus != null)
						PopupItemRecievedFocus(new object(), new EventArgs());
				};

				//The Settings item title has changed.
				Notifications.TaskbarListSettingsItemChanged += delegate
				{
					if (SettingsItemTitle == Data.TaskbarListSettingsItem)
						return;

					SettingsItemTitle = Data.TaskbarListSettingsItem;
					if (SettingsItemChanged != null)
						SettingsItemChanged(new object(), new EventArgs());
				};

				//The Settings item opacity or position has changed.
				//If the Settings Item was hidden and the opacity rises above 1 - we need to reset focus
				Notifications.TaskbarListSettingsItemInfoChanged += delegate
				{
					if ((SettingsItemParentBounds == Data.TaskbarSettingsItemParentBounds) && (_SettingsItemOpacity == Data.TaskbarSettingsItemOpacity)) return;

					bool SettingFocus = (Data.TaskbarSettingsItemOpacity > 1) && (_SettingsItemOpacity <= 1);
					SettingsItemParentBounds = Data.TaskbarSettingsItemParentBounds;
					_SettingsItemOpacity = Data.TaskbarSettingsItemOpacity;

					if (SettingsItemInfoChanged != null)
						SettingsItemInfoChanged(new object(), new EventArgs());

					if (SettingFocus && SettingsItemRecievedFocus != null)
						SettingsItemRecievedFocus(new object(), new EventArgs());
				};

				Notifications.BinnedLinkOrderChanged += delegate
				{
					if (BinnedLinkOrderChanged != null)
						BinnedLinkOrderChanged();
				};

				WatchForEscapePress = new System.Windows.Forms.Timer();
				WatchForEscapePress.Interval = 10;
				WatchForEscapePress.Tick += delegate
				{
					//When the ESCAPE key is pressed, dismiss Aero Peek
					if (RenvaVex.Common.Win32.IsKeyDown(System.Windows.Forms.Keys.Escape))
					{
						ShellIntegrationInterface.TaskbarItem.LastDismissWasDueToEscape = true;
						API.FlyoutServices.Wrappers.DismissAeroPeek();

						if (PopupItemChanged != null)
							PopupItemChanged(new object(), new EventArgs());
						if (PopupItemChanged2 != null)
							PopupItemChanged2(new object(), new EventArgs());

						ShellIntegrationInterface.TaskbarItem.LastDismissWasDueToEscape = false;
					}
				};
			}
		}

		/// <summary>Provides access to task bar list items (Windows 7)</summary>
		public static class TaskbarList
		{
			/// <summary>Occurs when an item has been added to the task bar</summary>
			public static event ItemChangedHandler ItemAdded;

			/// <summary>Occurs when an item has been removed from the task bar</summary>
			public static event ItemChangedHandler ItemRemoved;

			/// <summary>Occurs when one or more items have been added to the task bar</summary>
			public static event MethodInvoker ItemsAdded;

			/// <summary>Occurs when one or more items have been removed from the task bar</summary>
			public static event MethodInvoker ItemsRemoved;

			public static List<TaskbarItem> Items { get { return new List<TaskbarItem>(_Items); } }
			private static List<TaskbarItem> _Items = new List<TaskbarItem>();
			private static object SyncLock = new object();

			private static TaskbarDock.ShellIntegration.Data.Interop.TASKBARITEM[] RawData { get { return Data.TaskbarContents; } }

			/// <summary>Handles the externally sent event, "TaskbarList.ContentsChanged" by iterating through items and raising respective events</summary>
			private static void Notifications_TaskbarListContentsChanged()
			{
				lock (SyncLock)
				{
					bool AddedItems = false, RemovedItems = false;
					var ExistingItems = new List<TaskbarItem>(_Items);

					TaskbarItem Item;
					foreach (var RawItem in RawData)
					{
						Item = FindItem(RawItem.Title);
						var IsNewItem = false;

						if (Item != null)
						{
							Item.UpdateFromRawData(RawItem);
							if (ExistingItems.Contains(Item))
								ExistingItems.Remove(Item);
						}
						else
						{
							IsNewItem = true;
							Item = new TaskbarItem(RawItem);
							_Items.Add(Item);
							AddedItems = true;
							if (ItemAdded != null)
								ItemAdded(Item);
						}

						Item.SendInitalEvents(IsNewItem);
					}

					foreach (var removed_item in ExistingItems)
					{
						Item = removed_item;
						if (ItemRemoved != null)
							ItemRemoved(Item);

						RemovedItems = true;

						_Items.Remove(Item);
						Item.Dispose();
					}

					if (AddedItems && ItemsAdded != null)
						ItemsAdded();

					if (RemovedItems && ItemsRemoved != null)
						ItemsRemoved();

					if (AddedItems || RemovedItems)
						AppIntegrationInterface.SyncDataAsync();
				}
			}

			/// <summary>Forces an update of the task bar's contents</summary>
			public static void ForceUpdateTaskbarContents()
			{
				TraceLog.WriteLine("ShellIntegrationTester: ForceUpdateTaskbarContents Begin");
				Data.ForceUpdateTaskbarContents();
				Notifications_TaskbarListContentsChanged();
				TraceLog.WriteLine("ShellIntegrationTester: ForceUpdateTaskbarContents End");
			}

			/// <summary>Searches for and returns a specific item on the list</summary>
			public static TaskbarItem FindItem(string AppTitle)
			{
				foreach (var item in Items)
					if (item.Title.ToLower() != AppTitle.ToLower())
						continue;
					else
						return item;

				return null;
			}

			/// <summary>Occurs when the taskbar list's bounds have changed</summary>
			public static event MethodInvoker BoundsChanged;

			/// <summary>Gets the bounds of the taskbar list</summary>
			public static System.Drawing.Rectangle Bounds { get { return Data.TaskbarListBounds; } }

			/// <summary>Occurs when the mouse's pointer has moved over the taskbar</summary>
			internal static event MethodInvoker MouseoverItemTitleChanged_LeaveDetect;
			internal static event MethodInvoker MouseoverItemTitleChanged_EnterDetect;

			/// <summary>Gets the current item that mouse's pointer is over</summary>
			internal static string MouseoverItemTitle { get { return Data.TaskbarMouseoverItem; } }

			static TaskbarList()
			{
				//Attempt to get a listing of all the task bar items
				Notifications.TaskbarListContentsChanged += new MethodInvoker(Notifications_TaskbarListContentsChanged);

				//The task bar in whole has changed positions/size
				Notifications.TaskbarBoundsChanged += delegate
				{
					if (BoundsChanged != null)
						BoundsChanged();
				};

				//The task bar list has changed positions/size
				Notifications.TaskbarListBoundsChanged += delegate
				{
					if (BoundsChanged != null)
						BoundsChanged();
				};

				//The current item that the mouse's pointer hovers over has changed
				Notifications.TaskbarListMouseoverItemChanged += delegate
				{
					if (MouseoverItemTitleChanged_LeaveDetect != null)
						MouseoverItemTitleChanged_LeaveDetect();
				};

				//The current item that the mouse's pointer hovers over has changed
				Notifications.TaskbarListMouseoverItemChanged += delegate
				{
					if (MouseoverItemTitleChanged_EnterDetect != null)
						MouseoverItemTitleChanged_EnterDetect();
				};

				Notifications.TaskbarListSaveToRegistry += new MethodInvoker(Notifications_TaskbarListSaveToRegistry);

			}

			/// <summary>Saves the task bar items to the registry after changes; used during the IPC process</summary>
			private static void Notifications_TaskbarListSaveToRegistry()
			{
				string State = "";
				string Titles = "";
				State = Taskbar.Edge.ToString() + "?";
				State += Bounds.Left + ",";
				State += Bounds.Top + ",";
				State += Bounds.Width + ",";
				State += Bounds.Height + "?";
				foreach (TaskbarItem item in Items)
				{
					if (item.IsScrolledOffScreen || item.AbsoluteBounds.Width <= 0 || item.AbsoluteBounds.Height <= 0)
						continue;

					State += item.AbsoluteBounds.Left + ",";
					State += item.AbsoluteBounds.Top + ",";
					State += item.AbsoluteBounds.Width + ",";
					State += item.AbsoluteBounds.Height + "|";
					Titles += item.Title.Replace("|", "").Replace(",", "").Replace("?", "") + "|";
				}
				RenvaVex.Common.RegistryUtils.SaveCU(Constants.Registry.Binny, Constants.Registry.IPC.TaskbarState, State);
				RenvaVex.Common.RegistryUtils.SaveCU(Constants.Registry.Binny, Constants.Registry.IPC.TaskbarState + "2", Titles);
			}
		}

		public static partial class TaskbarListIcons
		{
			/// <summary>Occurs when size of the taskbar list icons have changed</summary>
			public static event MethodInvoker TaskbarListIconsSizeChanged;

			/// <summary>Occurs when the taskbar list icon cache has been reset - all icons must be updated</summary>
			public static event MethodInvoker TaskbarListIconsCacheReset;

			/// <summary>Gets the icon size of the task bar list</summary>
			public static int IconSize { get { return Data.TaskbarListIconSize; } }

			static TaskbarListIcons()
			{
				Notifications.TaskbarListIconsSizeChanged += delegate
				{
					if (TaskbarListIconsSizeChanged != null)
						TaskbarListIconsSizeChanged();
				};

				Notifications.TaskbarListIconsCacheReset += delegate
				{
					if (TaskbarListIconsCacheReset != null)
						TaskbarListIconsCacheReset();
				};
			}
			internal static string AppIcon_GetIconPath(string AppTitle, AppIconType Type)
			{
				if (Type == AppIconType.Overlay)
					return System.IO.Path.Combine(Constants.Directories.SettingsFolders.TaskbarPinnedAppBadges, AppTitle + ".png");
				return System.IO.Path.Combine(Constants.Directories.SettingsFolders.TaskbarPinnedAppIcons, AppTitle + ".png");
			}

			internal static string AppIcon_GetOffsetPath(string AppTitle, AppIconType Type)
			{
				if (Type == AppIconType.Overlay)
					return System.IO.Path.Combine(Constants.Directories.SettingsFolders.TaskbarPinnedAppBadges, AppTitle + ".ini");
				return System.IO.Path.Combine(Constants.Directories.SettingsFolders.TaskbarPinnedAppIcons, AppTitle + ".ini");
			}

			internal static bool AppIcon_Exists(string AppTitle, AppIconType Type)
			{
				string FilePath = AppIcon_GetIconPath(AppTitle, Type);
				bool ret = false;
				try
				{
					ret = System.IO.File.Exists(FilePath);
				}
				catch
				{
				}
				return ret;
			}

			internal static void AppIcon_Clear(string AppTitle, AppIconType Type)
			{
				AppIcon_Set(AppTitle, Type, null);
			}

			internal static bool AppIcon_Set(string AppTitle, AppIconType Type, System.Drawing.Bitmap Bmp)
			{
				return AppIcon_Set(AppTitle, Type, Bmp, new System.Drawing.Point(0, 0));
			}
		}
	}
}
