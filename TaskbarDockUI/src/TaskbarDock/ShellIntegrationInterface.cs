/*
 * Tracks the live state of one taskbar item, identified by Title, and keeps the shell, the
 * registry and subscribers in step with it. Most setters compare the new value with the stored one
 * and raise their change event only when it differs. Several setters also push state to the shell
 * through SendCommunication, keyed by CommunicationToken. Running links and window handles come
 * from AppIntegrationInterface and are refreshed when ChildWindows changes while tracking is on.
 * PerformActionOnAllWindows resolves a link to its running windows and then activates, closes or
 * minimizes them.
 */
namespace TaskbarDock {
	using System;
	using System.Windows.Forms;
	using System.Collections.Generic;
	using System.Linq;
	using System.IO;
	using RenvaVex.Common;
	using TaskbarDock.API;
	using System.Reflection;
	using System.Drawing;
	using System.Threading;
	using Microsoft.Win32;
	using static RenvaVex.Common.GraphicsUtils;
	using TaskbarDock.ShellUtils;
	using RequestMessages = TaskbarDock.ShellIntegration.RequestMessages;
	using TaskbarDockUI.Controls;

	public static partial class ShellIntegrationInterface {

		public partial class TaskbarItem : IDisposable {

			//----------------------------------- General PUBLIC Properties ------------------------------------------

			public bool OpenWindowHandlesTrackingEnabled {
				// Tracking is reference-counted. Each true assignment increments the count, each
				// false decrements it with a floor of zero, and the getter reports true while any
				// holder remains.
				get { return _OpenWindowHandlesTrackingEnabled > 0; }
				set {
					if (value) {
						bool PreviousValue = OpenWindowHandlesTrackingEnabled;
						_OpenWindowHandlesTrackingEnabled++;
						// Refreshes only when this switch goes from off to on while the other
						// switch is still off. With counts 0 and 0, setting true refreshes; with
						// counts 0 and 2, it does not, because ChildWindows changes already
						// trigger refreshes.
						if (!PreviousValue && !OpenLinksTrackingEnabled)
							UpdateOpenLinksAndWindowHandles();
					} else _OpenWindowHandlesTrackingEnabled = Math.Max(0, _OpenWindowHandlesTrackingEnabled - 1);
				}
			}
			/// <summary>
			/// Uses the same counting as OpenWindowHandlesTrackingEnabled. Both switches share the
			/// one refresh in UpdateOpenLinksAndWindowHandles.
			/// </summary>
			public bool OpenLinksTrackingEnabled {
				get { return _OpenLinksTrackingEnabled > 0; }
				set {
					if (value) {
						bool PreviousValue = OpenLinksTrackingEnabled;
						_OpenLinksTrackingEnabled++;
						if (!PreviousValue && !OpenWindowHandlesTrackingEnabled)
							UpdateOpenLinksAndWindowHandles();
					} else _OpenLinksTrackingEnabled = Math.Max(0, _OpenLinksTrackingEnabled - 1);
				}
			}

			// Event MethodInvoker Pattern
			public static event MethodInvoker OpenLinkLiveOrderingChanged {
				// Lock-free add: CompareExchange is retried until no other thread has replaced the
				// delegate between the read and the write.
				add {
					MethodInvoker handler = _OpenLinkLiveOrderingChanged, comparand;
					do {
						comparand = handler;
						handler = System.Threading.Interlocked.CompareExchange(ref _OpenLinkLiveOrderingChanged, comparand + value, comparand);
					} while (handler != comparand);
				}
				// Uses the same retry loop as add. Subtracting a handler that is not subscribed
				// leaves the delegate as it was.
				remove {
					MethodInvoker handler = _OpenLinkLiveOrderingChanged, comparand;
					do {
						comparand = handler;
						handler = System.Threading.Interlocked.CompareExchange(ref _OpenLinkLiveOrderingChanged, comparand - value, comparand);
					} while (handler != comparand);
				}
			}

			private void UpdateOpenLinksAndWindowHandles() {
				// This call is expensive, so only control how we make it.
				List<string> NewOpenLinks;
				List<IntPtr> NewOpenWindowHandles;
				// Links and handles are fetched together in one call. They are then assigned
				// through the setters, which raise events only when the contents differ.
				NewOpenLinks = AppIntegrationInterface.GetPinnedItemRunningLinks(Title, ChildWindows, out NewOpenWindowHandles);
				OpenLinks = NewOpenLinks;
				OpenWindowHandles = NewOpenWindowHandles;
			}

			/// <summary>
			/// AllWindows receives every handle matched to the link, whatever the action does. The
			/// return value reports whether FinalWindows is non-empty, which the minimize branch
			/// may empty.
			/// </summary>
			private bool PerformActionOnAllWindows(string LinkName, WindowAction Action, out List<IntPtr> AllWindows) {
				AllWindows = new List<IntPtr>();
				if (LinkName == "") return false;
				// An empty link, a missing file, or an exception from File.Exists all count as no
				// match.
				try { if (!File.Exists(LinkName)) return false; } catch { return false; }
				
				TaskbarList.ForceUpdateTaskbarContents();

				string CurrentLink;
				try {
					// A pinned link with the same file name, compared case-insensitively, replaces
					// the argument. Thus "X\\App.lnk" and "Y\\app.lnk" both match windows
					// associated with the pinned path.
					CurrentLink = PinnedLinkPath;
					if (CurrentLink != "" && new FileInfo(CurrentLink).Name.ToLower() == new FileInfo(LinkName).Name.ToLower())
						LinkName = CurrentLink;
				} catch { }

				List<AppIntegrationInterface.PinnedWindowData> AllRunningWindows = AppIntegrationInterface.GetRunningWindowsInfo(Title, ChildWindows);

				List<IntPtr> FinalWindows = new List<IntPtr>();
				foreach (AppIntegrationInterface.PinnedWindowData WindowData in AllRunningWindows) {
					// Compares full paths case-insensitively against each window's associated
					// link.
					if (WindowData.AssociatedLink.ToLower() != LinkName.ToLower())
						continue;
					FinalWindows.Add(WindowData.Handle);
				}

				// Copies into a separate list, so reassigning FinalWindows in the minimize branch
				// leaves AllWindows intact.
				foreach (IntPtr CurWindow in FinalWindows) {
					AllWindows.Add(CurWindow);
				}

				if (Action == WindowAction.Activate) {

					// Sets the foreground lock timeout to zero so SetForegroundWindow can bring
					// windows forward. The old value is restored after the try/catch, even if the
					// loop throws.
					uint originalTimeOut = 0;
					Win32.SystemParametersInfo(Win32.SPI_GETFOREGROUNDLOCKTIMEOUT, 0, ref originalTimeOut, 0);
					Win32.SystemParametersInfo(Win32.SPI_SETFOREGROUNDLOCKTIMEOUT, 0, IntPtr.Zero, 0);
					try {
						bool HaventDelayedYet = true;
						// Walks the list from last to first, so the first window in the list is
						// raised last and ends on top. Hidden windows are skipped, and only the
						// first visible window waits 250 ms.
						for (int x = FinalWindows.Count - 1; x >= 0; x--) {
							IntPtr CurWindow = FinalWindows[x];
							if (!Win32.IsWindowVisible(CurWindow)) continue;
							if (HaventDelayedYet) Thread.Sleep(250);
							// Minimized windows are restored by posting SC_RESTORE. Other windows
							// are raised in z-order without being moved or resized.
							if (Win32.IsIconic(CurWindow))
								Win32.PostMessage(CurWindow, Win32.WM_SYSCOMMAND, (IntPtr)Win32.SC_RESTORE, IntPtr.Zero);
							else Win32.SetWindowPos(CurWindow, Win32.HWND_TOP, 0, 0, 0, 0, Win32.SWP_NOMOVE | Win32.SWP_NOSIZE);
							Win32.SetForegroundWindow(CurWindow);
							HaventDelayedYet = false;
							Thread.Sleep(1);
						}
					} catch { }
					Win32.SystemParametersInfo(Win32.SPI_SETFOREGROUNDLOCKTIMEOUT, 0, (IntPtr)originalTimeOut, 0);
				}
				if (Action == WindowAction.Close) {
					try {
						for (int x = FinalWindows.Count - 1; x >= 0; x--) {
							IntPtr CurWindow = FinalWindows[x];
							// Only visible windows get SC_CLOSE, but the return value still counts
							// hidden matches.
							if (!Win32.IsWindowVisible(CurWindow)) continue;
							Win32.PostMessage(CurWindow, Win32.WM_SYSCOMMAND, (IntPtr)Win32.SC_CLOSE, IntPtr.Zero);
							Thread.Sleep(1);
						}
					} catch { }
				}
				if (Action == WindowAction.Minimize || Action == WindowAction.MinimizeIfActive) {
					try {
						// Minimize always proceeds. MinimizeIfActive proceeds only if the last
						// active window found by EnumWindows is a matched window, shares its root
						// ancestor, or belongs to the same process.
						bool GoToMinimize = (Action == WindowAction.Minimize);
						if (Action == WindowAction.MinimizeIfActive) {
							WindowInfo TheWindow = new WindowInfo();
							TheWindow.LastActiveWindow = IntPtr.Zero;
							Win32.EnumWindows(TheWindow.EnumWindow, IntPtr.Zero);
							for (int x = FinalWindows.Count - 1; x >= 0; x--) {
								IntPtr CurWindow = FinalWindows[x];
								if (TheWindow.LastActiveWindow == CurWindow) { GoToMinimize = true; break; }
								if (Win32.GetAncestor(TheWindow.LastActiveWindow, Win32.GA_ROOT) == Win32.GetAncestor(CurWindow, Win32.GA_ROOT)) { GoToMinimize = true; break; }
								int Process1 = 0, Process2 = 0;
								Win32.GetWindowThreadProcessId(TheWindow.LastActiveWindow, ref Process1);
								Win32.GetWindowThreadProcessId(CurWindow, ref Process2);
								if (Process1 == Process2) { GoToMinimize = true; break; }
							}
						}
						bool MinimizesSomething = false;
						if (GoToMinimize) {
							for (int x = FinalWindows.Count - 1; x >= 0; x--) {
								IntPtr CurWindow = FinalWindows[x];
								if (!Win32.IsWindowVisible(CurWindow)) continue;
								if (Win32.IsIconic(CurWindow)) continue;
								Win32.PostMessage(CurWindow, Win32.WM_SYSCOMMAND, (IntPtr)Win32.SC_MINIMIZE, IntPtr.Zero);
								MinimizesSomething = true;
								Thread.Sleep(1);
							}
						}
						// If nothing was minimized, FinalWindows is emptied so the method returns
						// false. This happens when every window is hidden or already iconic, or
						// when none was active.
						if (!MinimizesSomething) FinalWindows = new List<IntPtr>();
					} catch { }
				}
				return FinalWindows.Count > 0;
			}

			public bool IsPressed {
				get { return _IsPressed; }
				private set {
					if (_IsPressed == value) return;
					_IsPressed = value;
					// The event fires only on a real change, with this item as the argument.
					if (_IsPressedChanged != null) _IsPressedChanged(this);
				}
			}
			public bool IsMouseover {
				get { return _IsMouseover; }
				private set {
					if (_IsMouseover == value) return;
					_IsMouseover = value;
					// Hovering also makes sure the bin copy of the item's link exists.
					CreateBinForUnpinnedItem();
					if (_IsMouseoverChanged != null) _IsMouseoverChanged(this);
				}
			}
			public bool IsDragging {
				get { return _IsDragging; }
				private set {
					if (_IsDragging == value) return;
					_IsDragging = value;
									
					bool NewValue = value;
					// Clears the shared DraggingItem only if it still points to this item, so
					// ending a drag here cannot erase another item's drag.
					bool ClearEvenIfOldValue = !NewValue && DraggingItem == this;

					if (NewValue) DraggingItem = this;
					if (ClearEvenIfOldValue) DraggingItem = null;

					if (NewValue) {
						// Data is synced before the link is resolved. The resolved path is then
						// published under a registry value, which is deleted when the drag ends.
						AppIntegrationInterface.SyncData();
						string PathToDropAt = GetLink();
						RegistryUtils.SaveCU(Constants.Registry.AppIntegrationData, Constants.Registry.IPC.TaskbarDraggingItem, PathToDropAt);
						TraceLog.WriteLine("BINNY/UI: TaskbarDraggingLink Changed - " + Title + " [" + PathToDropAt + "]");
					} else {
						RegistryUtils.DeleteValueCU(Constants.Registry.AppIntegrationData, Constants.Registry.IPC.TaskbarDraggingItem);
						TraceLog.WriteLine("BINNY/UI: TaskbarDraggingLink Changed - Blank");
					}

					if (_IsDraggingChanged != null) _IsDraggingChanged(this);

					// The popup is updated after the event, so handlers have already seen the new
					// state.
					UpdatePopup();
				}
			}
			public bool IsDraggingHovered {
				get { return _IsDraggingHovered; }
				set {
					if (_IsDraggingHovered == value) return;
					_IsDraggingHovered = value;
					CreateBinForUnpinnedItem();
					if (_IsDraggingHoveredChanged != null) _IsDraggingHoveredChanged(this);
					UpdatePopup();
				}
			}
			/// <summary>
			/// Copies the item's link into BinFolder under the link's localized name, unless a file
			/// of that name already exists. Returns false for an empty or missing link or on any
			/// exception.
			/// </summary>
			private bool CreateBinForUnpinnedItem() {
				bool Success = false;
				try {
					string Link = GetLink();
					if (Link != "" && File.Exists(Link)) {
						_UnpinnedItemAutogenLink = Link;
						string Name = Utils.GetLocalizedNameOfLink(Link);
						string NewBinLink = Path.Combine(BinFolder, Name);
						if (!Directory.Exists(BinFolder)) Directory.CreateDirectory(BinFolder);
						if (!File.Exists(NewBinLink)) File.Copy(Link, NewBinLink, true);
						Success = true;
					}
				} catch { }
				return Success;
			}
			public bool IsRunning {
				get { return _IsRunning; }
				private set {
					if (_IsRunning == value) return;
					_IsRunning = value;
					if (_IsRunningChanged != null) _IsRunningChanged(this);
				}
			}
			public bool IsScrolledOffScreen {
				get { return _IsScrolledOffScreen; }
				private set {
					if (_IsScrolledOffScreen == value) return;
					_IsScrolledOffScreen = value;
					RelativeExactBoundsReceived = false;
					// ExactBounds is reset before the handlers run when the item comes back on
					// screen, and after them when it scrolls off. The indicator is then
					// re-evaluated because it depends on this flag.
					if (!IsScrolledOffScreen) ExactBounds = Bounds;
					if (_IsScrolledOffScreenChanged != null) _IsScrolledOffScreenChanged(this);
					if (IsScrolledOffScreen) ExactBounds = Bounds;
					UpdateIndicatorEnabledInternal();
				}
			}
			private bool IsScrolledOffScreenCurrent {
				get {
					try {
						// Inflating by zero leaves both rectangles unchanged. For example, an item
						// at x=2000 with width 48 against a taskbar spanning 0–1920 gives an empty
						// intersection, so the result is true. Any exception also yields true.
						Rectangle IntersectedRectangle = Rectangle.Intersect(
							Rectangle.Inflate(Bounds, 0, 0),
							Rectangle.Inflate(ShellIntegrationInterface.Taskbar.Bounds, 0, 0));
						return (IntersectedRectangle.Width <= 0 || IntersectedRectangle.Height <= 0);
					} catch { return true; }
				}
			}
			public bool WasRemoved {
				get { return _WasRemoved; }
				private set {
					if (_WasRemoved == value) return;
					_WasRemoved = value;
					// _Removed fires on every change of the flag, with this item as the argument.
					if (_Removed != null) _Removed(this);
				}
			}
			
			public static bool OpenLinkLiveOrdering {
				get { return _OpenLinkLiveOrdering > 0; }
				set {
					if (value) _OpenLinkLiveOrdering++;
					else _OpenLinkLiveOrdering--;
					// This is a static count shared by all items. The event fires whenever the new
					// count is 0 or 1. A negative count left by an unmatched false is reset to 0
					// after the check, without an event.
					if (_OpenLinkLiveOrdering==0 || _OpenLinkLiveOrdering==1)
					if (_OpenLinkLiveOrderingChanged != null) _OpenLinkLiveOrderingChanged();
					if (_OpenLinkLiveOrdering < 0) _OpenLinkLiveOrdering = 0;
				}
			}
			public List<string> ChildWindows {
				// The getter returns a copy, so callers cannot alter the stored list.
				get { return new List<string>(_ChildWindows); }
				internal set {

					List<string> NewValue = new List<string>(value);

					if (ShellIntegrationInterface.AeroPeek.IsCustomAeroPeekActive || ShellIntegrationInterface.AeroPeek.WasCustomAeroPeekRecentlyActive) {
						// Aero-peek was activating and causing closing triggers.
						NewValue = new List<string>(_ChildWindows);
						// While custom Aero Peek is active or was recently active, names are only
						// added, merged case-insensitively, and never dropped.
						foreach (string val in value) {
							if (!Utils.ListsContainsCaseInsensitive(NewValue, val))
								NewValue.Add(val);
						}
					}

					// Order is ignored when comparing unless live ordering is on, in which case a
					// reordering alone counts as a change.
					if (!OpenLinkLiveOrdering && Utils.ListsEqualAnyOrder(_ChildWindows, NewValue)) return;
					if (OpenLinkLiveOrdering && Utils.ListsEqual(_ChildWindows, NewValue)) return;

					_ChildWindows = new List<string>(NewValue);
					if (_ChildWindowsChanged != null) _ChildWindowsChanged(this);

					if (OpenLinksTrackingEnabled || OpenWindowHandlesTrackingEnabled) {
						UpdateOpenLinksAndWindowHandles();
						// An immediate refresh is followed by two more at 400 and 600 ms, which
						// pick up windows that settle after the change.
						Utils.QuickTimer(400, UpdateOpenLinksAndWindowHandles);
						Utils.QuickTimer(600, UpdateOpenLinksAndWindowHandles);
					}

				}
			}

			public List<string> OpenLinks {
				get { return new List<string>(_OpenLinks); }
				private set {
					// Uses the same order rule as ChildWindows. The getter returns a copy, but the
					// setter stores the given list itself.
					if (!OpenLinkLiveOrdering && Utils.ListsEqualAnyOrder(_OpenLinks, value)) return;
					if (OpenLinkLiveOrdering && Utils.ListsEqual(_OpenLinks, value)) return;
					_OpenLinks = value;
					if (_OpenLinksChanged != null) _OpenLinksChanged(this);
				}
			}
			public List<IntPtr> OpenWindowHandles {
				// Unlike OpenLinks, the getter returns the stored list itself, not a copy.
				get { return _OpenWindowHandles; }
				private set {
					if (!OpenLinkLiveOrdering && Utils.ListsEqualAnyOrder(_OpenWindowHandles, value)) return;
					if (OpenLinkLiveOrdering && Utils.ListsEqual(_OpenWindowHandles, value)) return;
					_OpenWindowHandles = value;
					if (_OpenWindowHandlesChanged != null) _OpenWindowHandlesChanged(this);
					// After a change, entries for windows that no longer exist are pruned. The
					// overlay event fires only if some link still has overlay entries.
					if (OverlayIconsLinkPathToWindowHandles.Count > 0) {
						CleanOverlayIconsList();
						if (OverlayIconsLinkPathToWindowHandles.Count > 0) {
							if (_OverlayIconChanged != null) _OverlayIconChanged(this);
						}
					}
				}
			}
			
			/// <summary>
			/// The cached relaunch link is reused while its file exists. Otherwise a new one is
			/// created after refreshing the taskbar contents.
			/// </summary>
			public string GetAutoGeneratedLink() {
				if (_AutoGeneratedLink != null && File.Exists(_AutoGeneratedLink))
					return _AutoGeneratedLink;

				TaskbarList.ForceUpdateTaskbarContents();
				_AutoGeneratedLink = AppIntegrationInterface.CreateRelaunchLink(Title, ChildWindows);
				return _AutoGeneratedLink;
			}
			public string GetLink() {
				string CurrentItemLink = PinnedLinkPath;
				if (CurrentItemLink == "" || !File.Exists(CurrentItemLink))
					CurrentItemLink = GetAutoGeneratedLink();
				return CurrentItemLink;
			}

			public Bitmap Icon {
				set {
					TaskbarListIcons.AppIcon_Set(Title, TaskbarListIcons.AppIconType.Regular, value);
				}
			}
			public Point IconOffset {
				set {
					TaskbarListIcons.AppIcon_SetPosition(Title, TaskbarListIcons.AppIconType.Regular, value);
				}
			}

			public Bitmap Badge {
				set {
					TaskbarListIcons.AppIcon_Set(Title, TaskbarListIcons.AppIconType.Overlay, value);	
				}
			}
			public Point BadgeOffset {
				set {
					TaskbarListIcons.AppIcon_SetPosition(Title, TaskbarListIcons.AppIconType.Overlay, value);
				}
			}
			public void SetIconWithOffset(Bitmap Icon, Point Offset) {
				TaskbarListIcons.AppIcon_Set(Title, TaskbarListIcons.AppIconType.Regular, Icon, Offset);
			}
			public void SetBadgeWithOffset(Bitmap Badge, Point Offset) {
				TaskbarListIcons.AppIcon_Set(Title, TaskbarListIcons.AppIconType.Overlay, Badge, Offset);
			}
			public int IconSize {
				get { return TaskbarListIcons.IconSize; }
			}
			/// <summary>
			/// Returns the same size as IconSize.
			/// </summary>
			public int BadgeSize {
				get { return TaskbarListIcons.IconSize; }
			}
			/// <summary>
			/// Colors are read once from an INI file named after Title. If the file is absent, the
			/// shell is asked to produce it and the file is checked again at once. If it is still
			/// absent, the flag stays unset so the next access retries.
			/// </summary>
			private void RetrieveBadgeColors() {
				try {
					if (_BadgeColorsRetrieved) return;
					string Path = System.IO.Path.Combine(Constants.Directories.SettingsFolders.TaskbarPinnedAppSettings, Title + ".ini");
					if (!Directory.Exists(Constants.Directories.SettingsFolders.TaskbarPinnedAppSettings))
						Directory.CreateDirectory(Constants.Directories.SettingsFolders.TaskbarPinnedAppSettings);
					if (!File.Exists(Path))
						TaskbarDock.ShellIntegration.Listener.SendCommunication(RequestMessages.TaskbarListIcons.GetIconColor, (IntPtr)CommunicationToken, (IntPtr)0);
					if (!File.Exists(Path)) return;
					_BadgeColorsRetrieved = true;
					// A missing key yields 0, and Color.FromArgb(0) is fully transparent black.
					_BadgeColorPrimary = Color.FromArgb(Win32.GetPrivateProfileInt(Path, "IconColors", "Primary", 0));
					_BadgeColorText = Color.FromArgb(Win32.GetPrivateProfileInt(Path, "IconColors", "Text", 0));
					_BadgeColorLight = Color.FromArgb(Win32.GetPrivateProfileInt(Path, "IconColors", "Light", 0));
					_BadgeColorDark = Color.FromArgb(Win32.GetPrivateProfileInt(Path, "IconColors", "Dark", 0));
				} catch (Exception ex) {
					TraceLog.WriteLine("Problem while retrieving badge color for " + Title + ": " + ex.Message);
				}
				
			}
			public Color BadgeColorPrimary { get { RetrieveBadgeColors(); return _BadgeColorPrimary; } }
			public Color BadgeColorText { get { RetrieveBadgeColors(); return _BadgeColorText; } }
			public Color BadgeColorLight { get { RetrieveBadgeColors(); return _BadgeColorLight; } }
			public Color BadgeColorDark { get { RetrieveBadgeColors(); return _BadgeColorDark; } }


			public string BadgeString {
				get {
					return _BadgeString;
				}
				set {
					if (_BadgeString == value) return;
					_BadgeString = value;
					Bitmap BadgeImage = null;
					// A null, empty or whitespace string clears the badge instead of drawing one.
					if (_BadgeString != null && _BadgeString.Trim() != "")
						BadgeImage = GenerateBadge(value, BadgeColorDark, BadgeColorLight, BadgeColorText);
					Point Offset = new Point(4, 2);
					// Centers the badge in the icon and then shifts it by (4,2). For example,
					// IconSize 32 with a 16×12 badge gives (8+4, 10+2) = (12,12).
					if (BadgeImage != null) SetBadgeWithOffset(BadgeImage, new Point(((IconSize - BadgeImage.Width) / 2) + Offset.X, ((IconSize - BadgeImage.Height) / 2) + Offset.Y));
					else SetBadgeWithOffset(null, new Point(0, 0));
					// The generated bitmap is disposed right after it is handed to
					// SetBadgeWithOffset.
					if (BadgeImage != null) BadgeImage.Dispose();
				}
			}
			/// <summary>
			/// Draws a colorized copy of the Notification resource onto a copy of
			/// NotificationShadow, then centers the message in 7pt Segoe UI. On an exception, the
			/// failure is logged and Base is returned as far as it got, possibly null.
			/// </summary>
			private static Bitmap GenerateBadge(string Message, Color ColorDark, Color ColorLight, Color ColorText) {
				Bitmap Base=null;
				try {
					Base = Properties.Resources.NotificationShadow.DuplicateImage();
					Bitmap BadgeBitmap = Properties.Resources.Notification.DuplicateImage();
					BadgeBitmap = BadgeBitmap.ColorizeViaGadient(ColorDark, ColorLight);
					using (Graphics GraphicsHandle = Graphics.FromImage(Base)) {
						GraphicsHandle.DrawImage(BadgeBitmap, new Rectangle(0, 0, BadgeBitmap.Width, BadgeBitmap.Height), 0, 0, BadgeBitmap.Width, BadgeBitmap.Height, GraphicsUnit.Pixel);
						StringFormat sf = new StringFormat();
						sf.Alignment = StringAlignment.Center;
						sf.LineAlignment = StringAlignment.Center;
						sf.Trimming = StringTrimming.Character;
						using (Font BadgeFont = new Font("Segoe UI", 7, FontStyle.Regular))
						using (SolidBrush BadgeBrush = new SolidBrush(ColorText))
							GraphicsHandle.DrawString(Message, BadgeFont, BadgeBrush, new RectangleF(0, 0, BadgeBitmap.Width, BadgeBitmap.Height), sf);
						sf.Dispose();
					}
					BadgeBitmap.Dispose();
				} catch (Exception ex) { TraceLog.WriteLine("Failure creating badge for: " + Message + " - " + ex.Message); }
				return Base;
			}

			public bool IsPinnedTrackingEnabled {
				get { return _IsPinnedTrackingEnabled > 0; }
				set {
					if (value) {
						bool PreviousValue = IsPinnedTrackingEnabled;
						_IsPinnedTrackingEnabled++;
						// As with the other tracking switches, the first holder triggers a refresh
						// of IsPinned from AppIntegrationInterface.
						if (!PreviousValue) IsPinned = IsPinnedCurrent;
					} else _IsPinnedTrackingEnabled = Math.Max(0, _IsPinnedTrackingEnabled - 1);
				}
			}
			public bool IsPinned {
				get {
					// The value is queried lazily on the first read and cached afterwards. The
					// setter refreshes the binned links before raising its event.
					if (_IsPinned != null) return (bool)_IsPinned;
					IsPinned = IsPinnedCurrent;
					return (bool)_IsPinned;
				}
				private set {
					if (_IsPinned != null && (bool)_IsPinned == value) return;
					_IsPinned = value;
					UpdateBinnedLinks();
					if (_IsPinnedChanged != null) _IsPinnedChanged(this);
				}
			}
			private bool IsPinnedCurrent {
				get {
					return AppIntegrationInterface.IsAppPinned(Title);
				}
			}
			public TaskbarLink PinnedLink { get { return _PinnedLink; } }
			public string PinnedLinkPath {
				get { return _PinnedLink.LinkPath; }
			}
			public string BinFolder {
				// Each item has its own bin folder, named after its Title.
				get { return System.IO.Path.Combine(Constants.Directories.PinnedLinksFolders.BinnedApps, Title); }
			}
			public List<ITaskbarLink> BinnedLinks {
				get { return new List<ITaskbarLink>(_BinnedLinks); }
			}
			public List<string> BinnedLinkPaths {
				get {
					List<string> Results = new List<string>();
					foreach (ITaskbarLink BinnedLink in _BinnedLinks)
						Results.Add(BinnedLink.LinkPath);
					return Results;
				}
			}
			public Bitmap PinnedLinkIcon {
				get {
					string LinkPath = PinnedLinkPath;
					if (LinkPath == "" || !File.Exists(LinkPath)) return null;
					return ShellUtils.ShellUtils.LoadIconOfFile(LinkPath, IntPtr.Zero, TaskbarListIcons.IconSize);
				}
			}
			private bool JumpListOverrideEnabled {
				get { return _JumpListOverrideEnabled; }
				set {
					if (_JumpListOverrideEnabled == value) return;
					_JumpListOverrideEnabled = value;
					// A notification is sent only when the value actually changes.
					SendJumpListOverrideNotification();
				}
			}
			private void SendJumpListOverrideNotification() {
				ShellIntegrationInterface.SendCommunication(RequestMessages.JumpList.JumpListDisable, (IntPtr)CommunicationToken, (IntPtr)(_JumpListOverrideEnabled ? 1 : 0));
			}

			public ushort CommunicationToken {
				get {
					MethodInvoker KeepRef = null;
					if (_CommunicationToken != 0) return _CommunicationToken;
					// A global atom built from Title is created on first use and cached. If
					// creation fails it returns 0, nothing is cached, and the next access tries
					// again.
					_CommunicationToken = (ushort)Win32.GlobalAddAtom(Title);
					if (_CommunicationToken != 0) {
						if (KeepRef == null) KeepRef = new MethodInvoker(delegate {
							Win32.GlobalDeleteAtom(_CommunicationToken);
							_CommunicationToken = 0;
						});
						// Disposing the item deletes the atom and resets the token to 0, so a
						// later access would create a new atom.
						Disposed += KeepRef;
					}
					return _CommunicationToken;
				}
			}

			public bool IndicatorEnabled {
				get { if (_IndicatorEnabled == null) return false; return (bool)_IndicatorEnabled; }
				set {
					if (_IndicatorEnabled != null && value == (bool)_IndicatorEnabled) return;
					_IndicatorEnabled = value;
					UpdateIndicatorEnabledInternal();
				}
			}
			public void UpdateIndicatorEnabledInternal() {
				// The indicator is effectively on only when it is enabled and the item is on
				// screen. Messages are sent only when this combined value changes.
				bool RealValue = (IndicatorEnabled && !IsScrolledOffScreen);
				if (_IndicatorEnabledInternal != null && RealValue == (bool)_IndicatorEnabledInternal) return;
				_IndicatorEnabledInternal = RealValue;

				ShellIntegrationInterface.SendCommunication(RequestMessages.Nubs.NubSetMode, (IntPtr)1, (IntPtr)0);
				ShellIntegrationInterface.SendCommunication(RequestMessages.Nubs.NubSetEnabled, (IntPtr)CommunicationToken, (IntPtr)(RealValue ? 1 : 0));
				if (RealValue) {
					ShellIntegrationInterface.SendCommunication(RequestMessages.Nubs.NubSetOpacity, (IntPtr)CommunicationToken, (IntPtr)255);
					// When the indicator is shown, the tray window is redrawn twice, at 1 ms and
					// at 250 ms.
					Utils.QuickTimer(1, delegate {
						Win32.RedrawWindow(Win32.FindWindow("Shell_TrayWnd", ""), IntPtr.Zero, IntPtr.Zero, Win32.RDW_ERASE | Win32.RDW_INVALIDATE | Win32.RDW_ALLCHILDREN);
					});
					Utils.QuickTimer(250, delegate {
						Win32.RedrawWindow(Win32.FindWindow("Shell_TrayWnd", ""), IntPtr.Zero, IntPtr.Zero, Win32.RDW_ERASE | Win32.RDW_INVALIDATE | Win32.RDW_ALLCHILDREN);
					});
				}
			}

			public Bitmap LocateOverlayIcon(string LinkPath) {
				try {
					// Lookups are keyed by file name. If FileInfo throws, the argument is used as
					// given.
					LinkPath = new FileInfo(LinkPath).Name;
				} catch {}
				if (!OverlayIconsLinkPathToWindowHandles.ContainsKey(LinkPath)) return null;
				Bitmap FoundOverlayIcon = null;
				// Returns the icon of the first live, visible mapped window that has a non-null
				// icon, or null if there is none.
				foreach (IntPtr x in OverlayIconsLinkPathToWindowHandles[LinkPath]) {
					if (!Win32.IsWindow(x) || !Win32.IsWindowVisible(x)) continue;
					if (!OverlayIconsByWindowHandle.ContainsKey(x)) continue;
					FoundOverlayIcon = OverlayIconsByWindowHandle[x];
					if (FoundOverlayIcon == null) continue;
					break;
				}
				return FoundOverlayIcon;
			}
			private void CleanOverlayIconsList() {
				// Handles are collected first and removed afterwards, so the dictionary is not
				// changed while it is being enumerated.
				List<IntPtr> ToRemove = new List<IntPtr>();
				foreach (KeyValuePair<IntPtr, Bitmap> x in OverlayIconsByWindowHandle) {
					if (Win32.IsWindow(x.Key)) continue;
					else ToRemove.Add(x.Key);
				}
				foreach (IntPtr x in ToRemove) RemoveOverlayIcon(x);
			}
			/// <summary>
			/// Removes the handle from all three overlay maps. A link's handle list can be left
			/// empty but stays in its map.
			/// </summary>
			void RemoveOverlayIcon(IntPtr hwndOverlayIconChanging) {
				if (!OverlayIconsByWindowHandle.ContainsKey(hwndOverlayIconChanging)) return;
				OverlayIconsByWindowHandle.Remove(hwndOverlayIconChanging);

				string OldLinkPath = "";
				if (OverlayIconsWindowHandleToLinkPath.ContainsKey(hwndOverlayIconChanging)) {
					OldLinkPath = OverlayIconsWindowHandleToLinkPath[hwndOverlayIconChanging];
					OverlayIconsWindowHandleToLinkPath.Remove(hwndOverlayIconChanging);
				}
				if (OldLinkPath != "" && OverlayIconsLinkPathToWindowHandles.ContainsKey(OldLinkPath)) {
					List<IntPtr> OldList = OverlayIconsLinkPathToWindowHandles[OldLinkPath];
					if (OldList.Contains(hwndOverlayIconChanging))
						OldList.Remove(hwndOverlayIconChanging);
				}
			}
		}

	}
}
