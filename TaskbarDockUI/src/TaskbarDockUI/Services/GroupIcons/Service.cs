using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using TaskbarDock;
using TaskbarDockUI.Controls;
using System.IO;

namespace TaskbarDockUI.Services.GroupIcons
{
	public class Service 
	{
		#region SuperIcon

		/// <summary>
		/// Group icon using bitmaps instead of real running apps.
		/// </summary>
		private class SuperIcon
		{
			private const bool FadedIconVisible = true;
			private const int FadedIconOpacity = 25;
			private const int IconPadding = 2; // px padding around the outside of the icon
			private const int SpaceBetweenIconsX = 2; // space between the icons
			private const int SpaceBetweenIconsY = 1; // space between the icons

			private Bitmap BaseIcon; // the icon bitmap we use for a base
			private TaskbarDock.ShellIntegrationInterface.TaskbarItem Item;
			private MethodInvoker EnabledChangedDelegate;
			private bool _Enabled = false; // enabled logic

			private RenvaVex.Common.Skinning.AnimationTimer Animator = new RenvaVex.Common.Skinning.AnimationTimer();
			private int IconSizeLast = 0;
			private int LastRunningAppCount = 0;

			private List<AnimatingIcon> Icons = new List<AnimatingIcon>();
			private List<AnimatingIcon> IconsDrawing = new List<AnimatingIcon>();

			public SuperIcon(TaskbarDock.ShellIntegrationInterface.TaskbarItem Item)
			{
				this.Item = Item;
				this.Item.OpenLinksTrackingEnabled = true;
				Animator = new RenvaVex.Common.Skinning.AnimationTimer(10);
				Animator.Tick += delegate(object sender, EventArgs e) { UpdateIconImage(); };
				HookupEvents();
				UpdateEnabled();
			}

			#region Init / Cleanup

			private void HookupEvents()
			{
				this.EnabledChanged += UpdateIcon;

				Item.OpenLinksChanged += delegate(TaskbarDock.ShellIntegrationInterface.TaskbarItem Item) { UpdateIcon(); };
				Item.BinnedLinksChanged += delegate(TaskbarDock.ShellIntegrationInterface.TaskbarItem Item) { UpdateEnabled(); };
				Item.IconNeedsUpdating += delegate(TaskbarDock.ShellIntegrationInterface.TaskbarItem Item) { UpdateIcon(); };
				Item.IsPinnedChanged += delegate(TaskbarDock.ShellIntegrationInterface.TaskbarItem Item) { UpdateEnabled(); };
				Item.IsDraggingChanged += delegate(TaskbarDock.ShellIntegrationInterface.TaskbarItem Item) { UpdateEnabled(); };

				TaskbarDock.ShellIntegrationInterface.TaskbarItem.OpenLinkLiveOrderingChanged += UpdateIcon;
				TaskbarDock.ShellIntegrationInterface.Taskbar.TaskbarModeChanged += UpdateEnabled;
				Item.IsPinnedTrackingEnabled = true;
			}

			private void UnhookEvents()
			{
				TaskbarDock.ShellIntegrationInterface.TaskbarItem.OpenLinkLiveOrderingChanged -= UpdateIcon;
				TaskbarDock.ShellIntegrationInterface.Taskbar.TaskbarModeChanged -= UpdateEnabled;
				this.EnabledChangedDelegate = null;
			}

			public void Dispose()
			{
				UnhookEvents();
				ClearAllIcons();
			}

			private void ClearAllIcons()
			{
				IconSizeLast = 0; LastRunningAppCount = 0;
				if (Icons.Count == 0 && IconsDrawing.Count == 0) return;

				List<AnimatingIcon> ExistingIcons, ExistingIconsDrawing;
				bool Locked = false;
				try
				{
					Monitor.Enter(this, ref Locked);
					ExistingIcons = this.Icons;
					ExistingIconsDrawing = this.IconsDrawing;
					this.Icons = new List<AnimatingIcon>();
					this.IconsDrawing = new List<AnimatingIcon>();
					foreach (AnimatingIcon Icon in ExistingIcons)
					{
						Icon.Dispose();
						// An icon in both lists is disposed once here and removed, so the
						// drawing-list loop does not dispose it again.
						if (ExistingIconsDrawing.Contains(Icon)) ExistingIconsDrawing.Remove(Icon);
					}
					foreach (AnimatingIcon Icon in ExistingIconsDrawing)
					{
						Icon.Dispose();
					}
					Animator.Dispose();
				}
				finally
				{
					if (Locked) Monitor.Exit(this);
				}
			}

			#endregion

			private bool LiveOrdering
			{
				get
				{
					return TaskbarDock.ShellIntegrationInterface.TaskbarItem.OpenLinkLiveOrdering;
				}
			}

			#region Enable / Disable Logic

			private event MethodInvoker EnabledChanged
			{
				add { MethodInvoker InitialValue, CurrentValue = this.EnabledChangedDelegate; do { InitialValue = CurrentValue; CurrentValue = Interlocked.CompareExchange(ref this.EnabledChangedDelegate, InitialValue + value, InitialValue); } while (!object.ReferenceEquals(CurrentValue, InitialValue)); }
				remove { MethodInvoker InitialValue, CurrentValue = this.EnabledChangedDelegate; do { InitialValue = CurrentValue; CurrentValue = Interlocked.CompareExchange(ref this.EnabledChangedDelegate, InitialValue - value, InitialValue); } while (!object.ReferenceEquals(CurrentValue, InitialValue)); }
			}

			private bool Enabled
			{
				get { return this._Enabled; }
				set
				{
					if (this._Enabled == value) return; // nothing to do
					this._Enabled = value;
					if (this.EnabledChangedDelegate != null) this.EnabledChangedDelegate();
				}
			}

			private void UpdateEnabled()
			{
				if (BaseIcon == null) BaseIcon = Item.PinnedLinkIcon;
				Enabled = Item.IsPinned && Item.BinnedLinkPaths.Count > 0 && TaskbarDock.ShellIntegrationInterface.Taskbar.TaskbarMode == TaskbarDock.ShellIntegrationInterface.Taskbar.TaskbarModeType.Normal && !Item.IsDragging;
			}

			#endregion

			#region Dynamic Icon Image Logic

			private static AnimatingIcon FindIconInList(List<AnimatingIcon> List, string Path)
			{
				foreach (AnimatingIcon SearchIcon in List) if (SearchIcon.Path.ToLower() == Path.ToLower()) return SearchIcon;
				return null;
			}

			private void AddIcon(string Path)
			{
				bool Locked = false;
				AnimatingIcon NewIcon = new AnimatingIcon(this, Path);
				// The Disposed handler removes the icon from whichever IconsDrawing list is
				// current, under the parent lock, when a fade-out completes.
				NewIcon.Disposed += delegate(object sender, EventArgs e) { bool Locked2 = false; try { Monitor.Enter(this, ref Locked2); if (IconsDrawing.Contains(NewIcon)) IconsDrawing.Remove(NewIcon); } finally { if (Locked2) Monitor.Exit(this); } };
				NewIcon.SetOpacity(0, true);
				try
				{
					Monitor.Enter(this, ref Locked);
					Icons.Add(NewIcon);
					IconsDrawing.Add(NewIcon);
				}
				finally
				{
					if (Locked) Monitor.Exit(this);
				}
			}

			private void UpdateIcon()
			{
				if (!Enabled && Icons.Count == 0 && IconsDrawing.Count == 0) return;
				bool Locked = false;
				try
				{
					Monitor.Enter(this, ref Locked);
					bool Dirty = false;
					string PinnedLink = Item.PinnedLinkPath;

					// ensure that the pinned link is at least there
					if (Icons.Count == 0 && IconsDrawing.Count == 0 && Item.PinnedLinkPath != "")
					{
						AddIcon(Item.PinnedLinkPath);
						Dirty = true;
						// The first icon snaps to full opacity instead of fading in from 0.
						Icons[0].SetOpacity(255, true);
					}

					// make as list of the openned links we have
					List<AnimatingIcon> IconsNonPinned = new List<AnimatingIcon>(Icons);
					List<AnimatingIcon> IconsToFadeOut = new List<AnimatingIcon>();
					List<string> NewLinksOpen = new List<string>();
					if (Enabled)
					{
						// generate a snapshot list of the current openned apps
						NewLinksOpen = Item.OpenLinks;

						// add the new links, remove the ones we're still using off the list of possibles
						foreach (string NewLinkFromOpenLinks in NewLinksOpen)
						{
							if (FindIconInList(Icons, NewLinkFromOpenLinks) != null)
							{
								// we already have an icon for this one, remove it from the list of to-be-deleted
								if (FindIconInList(IconsNonPinned, NewLinkFromOpenLinks) != null) IconsNonPinned.Remove(FindIconInList(IconsNonPinned, NewLinkFromOpenLinks));
							}
							else
							{
								// add a new icon for it
								AddIcon(NewLinkFromOpenLinks);
								Dirty = true;
							}
						}
					}

					// remove and add to the fadeout list all the non pinned icons that aren't needed
					foreach (AnimatingIcon Icon in IconsNonPinned)
					{
						// The pinned icon is kept even when its app is not open, so the group
						// never goes blank.
						if (Icon.Path.ToLower() == PinnedLink.ToLower()) continue; // this isn't supposed to be here
						if (!Icons.Contains(Icon)) continue; // don't remove an icon that is already being faded out
						Icons.Remove(Icon);
						IconsToFadeOut.Add(Icon);
						Dirty = true;
					}

					// ensure the pinned link is at foot of the stack
					if (Icons.Count == 1 && Icons[0].Path.ToLower() == PinnedLink.ToLower())
					{
						if (FindIconInList(IconsNonPinned, PinnedLink) != null) IconsNonPinned.Remove(FindIconInList(IconsNonPinned, PinnedLink));
					}

					// fade out and remove the unused remaining items
					foreach (AnimatingIcon Icon in IconsNonPinned)
					{
						if (!Icons.Contains(Icon)) continue;
						Icons.Remove(Icon);
						IconsToFadeOut.Add(Icon);
						Dirty = true;
					}

					// track the number of running apps
					int NewRunningCount = 0;
					if (Enabled) NewRunningCount = Item.OpenLinks.Count;
					if (LastRunningAppCount != NewRunningCount)
					{
						Dirty = true;
						LastRunningAppCount = NewRunningCount;
					}

					// ensure the pinned link is there
					if (Icons.Count == 0 && Item.PinnedLinkPath != "")
					{
						AddIcon(Item.PinnedLinkPath);
						Dirty = true;
						// It snaps only when it is the only icon drawn. Otherwise it fades in
						// while the old icons fade out.
						if (IconsDrawing.Count == 1) Icons[0].SetOpacity(255, true);
					}

					// make sure that the icon sizes are up-to-date
					if (IconSizeLast != TaskbarDock.ShellIntegrationInterface.TaskbarListIcons.IconSize)
					{
						IconSizeLast = TaskbarDock.ShellIntegrationInterface.TaskbarListIcons.IconSize;
						Dirty = true;
					}

					// live ordering : ensure the icons are in the same order as the openned containers
					if (LiveOrdering && Icons.Count > 1)
					{
						// make a list of the icons in the same order as the openned channels
						List<AnimatingIcon> NewIcons = new List<AnimatingIcon>();
						// Reordering requires that every icon corresponds to an open link. On a
						// mismatch the order is left as is and the mismatch is logged.
						if (Icons.Count == NewLinksOpen.Count)
						{
							for (int i = 0; i < NewLinksOpen.Count; i++)
							{
								AnimatingIcon IconToMatchOpenLinksEntry = FindIconInList(Icons, NewLinksOpen[i]);
								if (IconToMatchOpenLinksEntry == null) TraceLog.WriteLine("ASSERT FAILURE - Icon not found in list " + Item.Title + " / " + NewLinksOpen[i]);
								else NewIcons.Add(IconToMatchOpenLinksEntry);
							}
							if (!Utils.ListsEqual<AnimatingIcon>(Icons, NewIcons))
							{
								Dirty = true;
								Icons = NewIcons;
							}
						}
						else TraceLog.WriteLine("ASSERT FAILURE - Icons.Count != OpenLinks.Count for " + Item.Title);
					}

					if (!Dirty) return; // nothing to do!

					// setup old ones to fade out and dispose
					foreach (AnimatingIcon Icon in IconsToFadeOut) Icon.FadeOutAndDispose();

					// transition the icons to their spots
					for (int i = 0; i < Icons.Count; i++) TransitionIconToSpot(Icons[i], i, Icons.Count);
				}
				finally
				{
					if (Locked) Monitor.Exit(this);
				}

				// create the new bitmap
				UpdateIconImage();
			}

			private void TransitionIconToSpot(AnimatingIcon Icon, int SpotIndex, int IconCount)
			{
				if (Icon == null || IconCount == 0) return;

				int IconSize = TaskbarDock.ShellIntegrationInterface.TaskbarListIcons.IconSize;
				int Half = IconSize / 2;
				int IconMax = IconSize + IconPadding;

				if (IconSize <= 24)
				{
					// just show the favorite icon in this special case
					Icon.SetBounds(1, 1, IconSize, IconSize);
					if (SpotIndex == 0) Icon.SetOpacity(255);
					else Icon.SetOpacity(0);
				}
				else if (IconCount == 1 && (LastRunningAppCount == 0 || !Enabled))
				{
					// just display the base icon
					Icon.SetOpacity(255);
					Icon.SetBounds(1, 1, IconSize, IconSize);
				}
				else
				{
					// multiple icons, display the appropiate quadrant
					if (SpotIndex < 4) Icon.SetOpacity(255);
					else Icon.SetOpacity(0);

					if (SpotIndex == 0) Icon.SetBounds(0, 0, Half, Half);
					else if (SpotIndex == 1) Icon.SetBounds(Half + SpaceBetweenIconsX, 0, Half, Half);
					else if (SpotIndex == 2) Icon.SetBounds(0, Half + SpaceBetweenIconsY, Half, Half);
					else if (SpotIndex == 3) Icon.SetBounds(Half + SpaceBetweenIconsX, Half + SpaceBetweenIconsY, Half, Half);
				}
			}

			private void UpdateIconImage()
			{
				bool Dirty = false;
				Bitmap NewBitmap = null;

				try
				{
					bool Locked = false;
					try
					{
						Monitor.Enter(this, ref Locked);
						if (IconsDrawing == null)
						{
							Item.Icon = null;
							return;
						}
						int IconSize = TaskbarDock.ShellIntegrationInterface.TaskbarListIcons.IconSize;
						int Half = IconSize / 2;
						int IconMax = IconSize + IconPadding;

						// generate the new icon
						NewBitmap = new Bitmap(IconMax, IconMax, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
						if (NewBitmap == null) return;
						using (Graphics g = Graphics.FromImage(NewBitmap))
						{
							g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High;
							g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
							g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
							g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

							g.Clear(Color.FromArgb(0, 0, 0, 0));
							foreach (AnimatingIcon Icon in IconsDrawing) // blit all the icons
							{
								// Icons whose image failed to load, that are fully transparent, or
								// that have zero size are skipped. If all are skipped, the item
								// icon is cleared.
								if (Icon.Image == null || Icon.Image.Width <= 0) continue; // skip nulls
								if (Icon.Opacity <= 0) continue; // nothing to draw

								if (Icon.CX <= 0 || Icon.CY <= 0) continue; // skip it

								g.DrawImage(Icon.Image, new Rectangle(Icon.X, Icon.Y, Icon.CX, Icon.CY), 0, 0, Icon.Image.Width, Icon.Image.Height, GraphicsUnit.Pixel, RenvaVex.Common.GraphicsUtils.GraphicsHelp.GetAlphaMatrix(Icon.Opacity));
								Dirty = true;
							}
						}
					}
					finally
					{
						if (Locked) Monitor.Exit(this);
					}

					// make sure we draw something
					if (Dirty) Item.SetIconWithOffset(NewBitmap, new Point(0, 0));
					else Item.Icon = null;
				}
				finally
				{
					// make sure we release the bitmap
					if (NewBitmap != null) NewBitmap.Dispose();
					NewBitmap = null;
				}
			}

			/// <summary>
			/// A single icon that transitions between 2 positions / opactiy levels
			/// </summary>
			private class AnimatingIcon : IDisposable
			{
				private const int AnimationFrames = 20;
				private RenvaVex.Common.Skinning.AnimationElement Animation_X;
				private RenvaVex.Common.Skinning.AnimationElement Animation_Y;
				private RenvaVex.Common.Skinning.AnimationElement Animation_CX;
				private RenvaVex.Common.Skinning.AnimationElement Animation_CY;
				private RenvaVex.Common.Skinning.AnimationElement Animation_Opacity;
				private EventHandler DisposingDelegate;

				public string Path { get { return this._Path; } private set { this._Path = value; } } private string _Path = ""; // the path and file to load the icon from
				public Bitmap Image { get { if (this.CX <= 16 && this._Image16 != null) return this._Image16; return this._Image32; } } // the image we want to animate movement of
				private Bitmap _Image16 = null, _Image32 = null;

				private SuperIcon Parent = null; // parent group we need to access to lock
				private int _X = 0, _Y = 0, _CX = 0, _CY = 0, _Opacity = 0; // where we are today
				private bool BoundsInitalized = false, OpacityInitalized = false;

				public AnimatingIcon(SuperIcon Parent, string Path)
				{
					this.Path = Path;
					this.Parent = Parent;
					this._Image16 = TaskbarDock.ShellUtils.ShellUtils.LoadIconOfFile(Path, IntPtr.Zero, 16);
					this._Image32 = TaskbarDock.ShellUtils.ShellUtils.LoadIconOfFile(Path, IntPtr.Zero, 32);
					SetupAnimations();
				}

				public int X { get { return this._X; } private set { this._X = value; } }
				public int Y { get { return this._Y; } private set { this._Y = value; } }
				public int CX { get { return this._CX; } private set { this._CX = value; } }
				public int CY { get { return this._CY; } private set { this._CY = value; } }
				public int Opacity { get { return this._Opacity; } private set { this._Opacity = value; } }
				private void SetupAnimations()
				{
					Animation_X = new RenvaVex.Common.Skinning.AnimationElement(this.Parent.Animator, 0, AnimationFrames);
					Animation_X.Tick += delegate(object sender, EventArgs e) { this.X = (int)Math.Round(Animation_X.Value); };

					Animation_Y = new RenvaVex.Common.Skinning.AnimationElement(this.Parent.Animator, 0, AnimationFrames);
					Animation_Y.Tick += delegate(object sender, EventArgs e) { this.Y = (int)Math.Round(Animation_Y.Value); };

					Animation_CX = new RenvaVex.Common.Skinning.AnimationElement(this.Parent.Animator, 0, AnimationFrames);
					Animation_CX.Tick += delegate(object sender, EventArgs e) { this.CX = (int)Math.Round(Animation_CX.Value); };

					Animation_CY = new RenvaVex.Common.Skinning.AnimationElement(this.Parent.Animator, 0, AnimationFrames);
					Animation_CY.Tick += delegate(object sender, EventArgs e) { this.CY = (int)Math.Round(Animation_CY.Value); };

					Animation_Opacity = new RenvaVex.Common.Skinning.AnimationElement(this.Parent.Animator, 0, AnimationFrames);
					Animation_Opacity.Tick += delegate(object sender, EventArgs e) { this.Opacity = (int)Math.Round(Animation_Opacity.Value); };
				}

				public void SetOpacity(int Opacity) { SetOpacity(Opacity, false); }
				public void SetOpacity(int Opacity, bool Reset) { if (!OpacityInitalized || Reset) { Animation_Opacity.Reset(Opacity); OpacityInitalized = true; } Animation_Opacity.TransitionTo(Opacity); }

				public void SetBounds(int x, int y, int cx, int cy)
				{
					if (!BoundsInitalized)
					{
						Animation_X.Reset(x);
						Animation_Y.Reset(y);
						Animation_CX.Reset(cx);
						Animation_CY.Reset(cy);
						BoundsInitalized = true;
					}
					Animation_X.TransitionTo(x);
					Animation_Y.TransitionTo(y);
					Animation_CX.TransitionTo(cx);
					Animation_CY.TransitionTo(cy);
				}
				public event EventHandler Disposed
				{
					add { EventHandler InitialValue, CurrentValue = this.DisposingDelegate; do { InitialValue = CurrentValue; CurrentValue = Interlocked.CompareExchange(ref this.DisposingDelegate, InitialValue + value, InitialValue); } while (!object.ReferenceEquals(CurrentValue, InitialValue)); }
					remove { EventHandler InitialValue, CurrentValue = this.DisposingDelegate; do { InitialValue = CurrentValue; CurrentValue = Interlocked.CompareExchange(ref this.DisposingDelegate, InitialValue - value, InitialValue); } while (!object.ReferenceEquals(CurrentValue, InitialValue)); }
				}
				public void FadeOutAndDispose()
				{
					Animation_Opacity.Finished += delegate(Object sender, EventArgs e) { Dispose(); };
					Animation_Opacity.TransitionTo(0);
				}
				public void Dispose()
				{
					if (this.DisposingDelegate != null) this.DisposingDelegate(this, new EventArgs());
					this.DisposingDelegate = null;
					Animation_X.Dispose();
					Animation_Y.Dispose();
					Animation_CX.Dispose();
					Animation_CY.Dispose();
					Animation_Opacity.Dispose();
					if (_Image16 != null) _Image16.Dispose();
					if (_Image32 != null) _Image32.Dispose();
					_Image16 = null; _Image32 = null;
					Parent = null;
				}

				public override string ToString() { return Path; }
			}

			#endregion
		}

		#endregion

		#region SuperIcon - Newer 2

		/// <summary>
		/// Group icon using bitmaps instead of real running apps.
		/// </summary>
		private class SuperIcon2
		{
			private const int IconPadding = 2; // px padding around the outside of the icon
			private const int SpaceBetweenIconsX = 2; // space between the icons
			private const int SpaceBetweenIconsY = 1; // space between the icons

			private TaskbarDock.ShellIntegrationInterface.TaskbarItem Item;
			private MethodInvoker EnabledChangedDelegate;
			private bool _Enabled = false; // enabled logic

			private RenvaVex.Common.Skinning.AnimationTimer Animator = new RenvaVex.Common.Skinning.AnimationTimer();
			private int IconSizeLast = 0;

			private List<AnimatingIcon> Icons = new List<AnimatingIcon>();
			private List<AnimatingIcon> IconsDrawing = new List<AnimatingIcon>();

			public SuperIcon2(TaskbarDock.ShellIntegrationInterface.TaskbarItem Item)
			{
				this.Item = Item;
				this.Item.OpenLinksTrackingEnabled = true;
				Animator = new RenvaVex.Common.Skinning.AnimationTimer(10);
				Animator.Tick += delegate(object sender, EventArgs e)  { UpdateIconImage(); }; 
				HookupEvents();
				UpdateEnabled();
			}

			#region Init / Cleanup

			private void HookupEvents()
			{
				this.EnabledChanged += UpdateIcon;

				Item.OpenLinksChanged += delegate(TaskbarDock.ShellIntegrationInterface.TaskbarItem Item) { UpdateIcon(); };
				Item.BinnedLinksChanged += delegate(TaskbarDock.ShellIntegrationInterface.TaskbarItem Item) { UpdateEnabled(); };
				Item.IconNeedsUpdating += delegate(TaskbarDock.ShellIntegrationInterface.TaskbarItem Item) { UpdateIcon(); };

				TaskbarDock.ShellIntegrationInterface.TaskbarItem.OpenLinkLiveOrderingChanged += UpdateIcon;
			}

			private void UnhookEvents()
			{
				TaskbarDock.ShellIntegrationInterface.TaskbarItem.OpenLinkLiveOrderingChanged -= UpdateIcon;
				this.EnabledChangedDelegate = null;
			}

			public void Dispose()
			{
				UnhookEvents();
				List<AnimatingIcon> ExistingIcons, ExistingIconsDrawing;
				bool Locked = false;
				try
				{
					Monitor.Enter(this, ref Locked);
					ExistingIcons = this.Icons;
					ExistingIconsDrawing = this.IconsDrawing;
					this.Icons = new List<AnimatingIcon>();
					this.IconsDrawing = new List<AnimatingIcon>();
					foreach (AnimatingIcon Icon in ExistingIcons)
					{
						Icon.Dispose();
						if (ExistingIconsDrawing.Contains(Icon)) ExistingIconsDrawing.Remove(Icon);
					}
					foreach (AnimatingIcon Icon in ExistingIconsDrawing)
					{
						Icon.Dispose();
					}
					Animator.Dispose();
				}
				finally
				{
					if (Locked) Monitor.Exit(this);
				}
			}

			#endregion

			private bool LiveOrdering
			{
				get
				{
					return TaskbarDock.ShellIntegrationInterface.TaskbarItem.OpenLinkLiveOrdering;
				}
			}

			#region Enable / Disable Logic

			private event MethodInvoker EnabledChanged
			{
				add { MethodInvoker InitialValue, CurrentValue = this.EnabledChangedDelegate; do { InitialValue = CurrentValue; CurrentValue = Interlocked.CompareExchange(ref this.EnabledChangedDelegate, InitialValue + value, InitialValue); } while (!object.ReferenceEquals(CurrentValue, InitialValue)); }
				remove { MethodInvoker InitialValue, CurrentValue = this.EnabledChangedDelegate; do { InitialValue = CurrentValue; CurrentValue = Interlocked.CompareExchange(ref this.EnabledChangedDelegate, InitialValue - value, InitialValue); } while (!object.ReferenceEquals(CurrentValue, InitialValue)); }
			}
		
			private bool Enabled
			{
				get { return this._Enabled; }
				set
				{
					if (this._Enabled == value) return; // nothing to do
					this._Enabled = value;
					if (this.EnabledChangedDelegate != null) this.EnabledChangedDelegate();
				}
			}

			private void UpdateEnabled()
			{
				// Unlike the other variants, this also calls UpdateIcon directly, so bin changes
				// redraw even when Enabled does not flip.
				Enabled = Item.IsPinned && Item.BinnedLinkPaths.Count > 0;
				UpdateIcon();
			}

			#endregion

			#region Dynamic Icon Image Logic

			private static AnimatingIcon FindIconInList(List<AnimatingIcon> List, string Path)
			{
				foreach (AnimatingIcon SearchIcon in List) if (SearchIcon.Path.ToLower() == Path.ToLower()) return SearchIcon;
				return null;
			}

			private void AddIcon(string Path)
			{
				bool Locked = false;
				AnimatingIcon NewIcon = new AnimatingIcon(this, Path);
				NewIcon.Disposed += delegate(object sender, EventArgs e) { bool Locked2 = false; try { Monitor.Enter(this, ref Locked2); if (IconsDrawing.Contains(NewIcon)) IconsDrawing.Remove(NewIcon); } finally { if (Locked2) Monitor.Exit(this); } };
				NewIcon.SetOpacity(0, true);
				try
				{
					Monitor.Enter(this, ref Locked);
					Icons.Add(NewIcon);
					IconsDrawing.Add(NewIcon);
				}
				finally
				{
					if (Locked) Monitor.Exit(this);
				}
			}


			private void UpdateIcon()
			{
				if (!Enabled && Icons.Count == 0 && IconsDrawing.Count == 0) return;
				bool Locked = false;
				try
				{
					Monitor.Enter(this, ref Locked);
					bool Dirty = false;
					string PinnedLink = Item.PinnedLinkPath;

					// ensure that the pinned link is at least there
					if (Icons.Count == 0 && IconsDrawing.Count == 0 && Item.PinnedLinkPath != "")
					{
						AddIcon(Item.PinnedLinkPath);
						Dirty = true;
						Icons[0].SetOpacity(255, true);
					}

					// make as list of the openned links we have
					List<AnimatingIcon> IconsNonPinned = new List<AnimatingIcon>(Icons);
					List<AnimatingIcon> IconsToFadeOut = new List<AnimatingIcon>();

					// generate a snapshot list of the current openned and favorited apps
					List<string> NewLinksOpen = Item.OpenLinks;
					List<string> NewLinksBinned = Item.BinnedLinkPaths;
					// When nothing other than the pinned app is open, the bin entries are dropped
					// and only the pinned icon remains.
					if (NewLinksOpen.Count == 0 || (NewLinksOpen.Count == 1 && Utils.ListsContainsCaseInsensitive(NewLinksOpen, PinnedLink))) NewLinksBinned = new List<string>(); //  no open links, ignore the binned ones
					// The pinned link is put first, so index 0, the top-left spot, is always the
					// pinned app when it is present.
					if (!Utils.ListsContainsCaseInsensitive(NewLinksBinned, PinnedLink)) NewLinksBinned.Insert(0, PinnedLink); //  make sure the pinned link is there

					// add the new links, remove the ones we're still using off the list of possibles
					// (which remaining items are the ones that should be faded out)
					foreach (string NewLinkFromOpenLinks in NewLinksBinned)
					{
						if (FindIconInList(Icons, NewLinkFromOpenLinks) != null)
						{
							// we already have an icon for this one, remove it from the list of to-be-deleted
							if (FindIconInList(IconsNonPinned, NewLinkFromOpenLinks) != null) IconsNonPinned.Remove(FindIconInList(IconsNonPinned, NewLinkFromOpenLinks));
						}
						else
						{
							// add a new icon for it
							AddIcon(NewLinkFromOpenLinks);
							Dirty = true;
						}
					}

					// remove and add to the fadeout list all the non pinned icons that aren't needed
					foreach (AnimatingIcon Icon in IconsNonPinned)
					{
						if (Icon.Path.ToLower() == PinnedLink.ToLower()) continue; // this isn't supposed to be here
						if (!Icons.Contains(Icon)) continue; // don't remove an icon that is already being faded out
						Icons.Remove(Icon);
						IconsToFadeOut.Add(Icon);
						Dirty = true;
					}

					// mark items that should be opaque/bright (those that are openned) and those that should be dimmed (those that are not openned)
					foreach (AnimatingIcon Icon in Icons)
					{
						bool Bright = true;
						// A lone icon is never dimmed. With several, only the open ones are
						// bright.
						if (Icons.Count > 1 && !Utils.ListsContainsCaseInsensitive(NewLinksOpen, Icon.Path)) Bright = false;
						Icon.Dimmed = !Bright;
						Dirty = true;
					}

					// ensure the pinned link is at foot of the stack
					if (Icons.Count == 1 && Icons[0].Path.ToLower() == PinnedLink.ToLower())
					{
						if (FindIconInList(IconsNonPinned, PinnedLink) != null) IconsNonPinned.Remove(FindIconInList(IconsNonPinned, PinnedLink));
					}

					// fade out and remove the unused remaining items
					foreach (AnimatingIcon Icon in IconsNonPinned)
					{
						if (!Icons.Contains(Icon)) continue;
						Icons.Remove(Icon);
						IconsToFadeOut.Add(Icon);
						Dirty = true;
					}

					// ensure the pinned link is there
					if (Icons.Count == 0 && Item.PinnedLinkPath != "")
					{
						AddIcon(Item.PinnedLinkPath);
						Dirty = true;
						if (IconsDrawing.Count == 1) Icons[0].SetOpacity(255, true);
					}

					// make sure that the icon sizes are up-to-date
					if (IconSizeLast != TaskbarDock.ShellIntegrationInterface.TaskbarListIcons.IconSize)
					{
						IconSizeLast = TaskbarDock.ShellIntegrationInterface.TaskbarListIcons.IconSize;
						Dirty = true;
					}

					// live ordering : ensure the icons are in the same order as the openned containers
					if (LiveOrdering && Icons.Count > 1)
					{
						// make a list of the icons in the same order as the openned channels
						List<AnimatingIcon> NewIcons = new List<AnimatingIcon>();
						for (int i = 0; i < NewLinksOpen.Count; i++)
						{
							AnimatingIcon IconToMatchOpenLinksEntry =  FindIconInList(Icons, NewLinksOpen[i]);
							if (IconToMatchOpenLinksEntry == null) TraceLog.WriteLine("ASSERT FAILURE - Icon not found in list " + Item.Title + " / " + NewLinksOpen[i]);
							else NewIcons.Add(IconToMatchOpenLinksEntry);
						}
						// Icons with no open entry are appended after the open ones in their
						// current order, so reordering never drops an icon.
						foreach (AnimatingIcon ExistingIcon in Icons) // add the icons we didn't know about before
						{
							if (!NewIcons.Contains(ExistingIcon)) NewIcons.Add(ExistingIcon);
						}
						if (!Utils.ListsEqual<AnimatingIcon>(Icons, NewIcons))
						{
							Dirty = true;
							Icons = NewIcons;
						}
					}

					if (!Dirty) return; // nothing to do!

					// setup old ones to fade out and dispose
					foreach (AnimatingIcon Icon in IconsToFadeOut) Icon.FadeOutAndDispose();

					// transition the icons to their spots
					for (int i = 0; i < Icons.Count; i++) TransitionIconToSpot(Icons[i], i, Icons.Count);

				}
				finally
				{
					if (Locked) Monitor.Exit(this);
				}

				// create the new bitmap
				UpdateIconImage();
			}

			private static void TransitionIconToSpot(AnimatingIcon Icon, int SpotIndex, int IconCount)
			{
				if (Icon == null || IconCount == 0) return;

				int IconSize = TaskbarDock.ShellIntegrationInterface.TaskbarListIcons.IconSize;
				int Half = IconSize / 2;
				int IconMax = IconSize + IconPadding;

				if (IconSize <= 24)
				{
					// just show the favorite icon in this special case
					Icon.SetBounds(1, 1, IconSize, IconSize);
					if (SpotIndex == 0) Icon.SetOpacity(255);
					else Icon.SetOpacity(0);
				}
				else if (IconCount == 1)
				{
					// just display the base icon
					Icon.SetOpacity(255);
					Icon.SetBounds(1, 1, IconSize, IconSize);
				}
				else
				{
					// multiple icons, display the appropiate quadrant
					if (SpotIndex < 4) Icon.SetOpacity(255);
					else Icon.SetOpacity(0);

					if (SpotIndex == 0) Icon.SetBounds(0, 0, Half, Half);
					else if (SpotIndex == 1) Icon.SetBounds(Half + SpaceBetweenIconsX, 0, Half, Half);
					else if (SpotIndex == 2) Icon.SetBounds(0, Half + SpaceBetweenIconsY, Half, Half);
					else if (SpotIndex == 3) Icon.SetBounds(Half + SpaceBetweenIconsX, Half + SpaceBetweenIconsY, Half, Half);
				}
			}

			private void UpdateIconImage()
			{
				bool Dirty = false;
				Bitmap NewBitmap = null;

				try
				{
					bool Locked = false;
					try
					{
						Monitor.Enter(this, ref Locked);
						if (IconsDrawing == null)
						{
							Item.Icon = null;
							return;
						}
						int IconSize = TaskbarDock.ShellIntegrationInterface.TaskbarListIcons.IconSize;
						int Half = IconSize / 2;
						int IconMax = IconSize + IconPadding;

						// generate the new icon
						NewBitmap = new Bitmap(IconMax, IconMax, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
						if (NewBitmap == null) return;
						using (Graphics g = Graphics.FromImage(NewBitmap))
						{
							g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High;
							g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
							g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
							g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

							g.Clear(Color.FromArgb(0, 0, 0, 0));
							foreach (AnimatingIcon Icon in IconsDrawing) // blit all the icons
							{
								if (Icon.Image == null || Icon.Image.Width <= 0) continue; // skip nulls
								if (Icon.Opacity <= 0) continue; // nothing to draw

								if (Icon.CX <= 0 || Icon.CY <= 0) continue; // skip it

								int Opacity = Icon.Opacity;
								// Dimmed icons are drawn at a quarter of their animated opacity.
								// For example, 255 becomes 63.
								if (Icon.Dimmed) Opacity /= 4;
								g.DrawImage(Icon.Image, new Rectangle(Icon.X, Icon.Y, Icon.CX, Icon.CY), 0, 0, Icon.Image.Width, Icon.Image.Height, GraphicsUnit.Pixel, RenvaVex.Common.GraphicsUtils.GraphicsHelp.GetAlphaMatrix(Opacity));
								Dirty = true;
							}
						}
					}
					finally
					{
						if (Locked) Monitor.Exit(this);
					}

					// make sure we draw something
					if (Dirty) Item.SetIconWithOffset(NewBitmap, new Point(0, 0));
					else Item.Icon = null;
				}
				finally
				{
					// make sure we release the bitmap
					if (NewBitmap != null) NewBitmap.Dispose();
					NewBitmap = null;
				}
			}

			/// <summary>
			/// A single icon that transitions between 2 positions / opactiy levels
			/// </summary>
			private class AnimatingIcon : IDisposable
			{
				private const int AnimationFrames = 20;
				private RenvaVex.Common.Skinning.AnimationElement Animation_X;
				private RenvaVex.Common.Skinning.AnimationElement Animation_Y;
				private RenvaVex.Common.Skinning.AnimationElement Animation_CX;
				private RenvaVex.Common.Skinning.AnimationElement Animation_CY;
				private RenvaVex.Common.Skinning.AnimationElement Animation_Opacity;
				private EventHandler DisposingDelegate;

				public string Path { get { return this._Path; } private set { this._Path = value; } } private string _Path = ""; // the path and file to load the icon from
				public Bitmap Image { get { if (this.CX <= 16 && this._Image16 != null) return this._Image16; return this._Image32; } } // the image we want to animate movement of
				private Bitmap _Image16 = null, _Image32 = null;

				private SuperIcon2 Parent = null; // parent group we need to access to lock
				private int _X = 0, _Y = 0, _CX = 0, _CY = 0, _Opacity = 0; // where we are today
				private bool BoundsInitalized = false, OpacityInitalized = false;
				private bool _Dimmed = false; // drawn at a quarter of its opacity when set

				public AnimatingIcon(SuperIcon2 Parent, string Path)
				{
					this.Path = Path;
					this.Parent = Parent;
					this._Image16 = TaskbarDock.ShellUtils.ShellUtils.LoadIconOfFile(Path, IntPtr.Zero, 16);
					this._Image32 = TaskbarDock.ShellUtils.ShellUtils.LoadIconOfFile(Path, IntPtr.Zero, 32);
					SetupAnimations();
				}

				public int X { get { return this._X; } private set { this._X = value; } }
				public int Y { get { return this._Y; } private set { this._Y = value; } }
				public int CX { get { return this._CX; } private set { this._CX = value; } }
				public int CY { get { return this._CY; } private set { this._CY = value; } }
				public int Opacity { get { return this._Opacity; } private set { this._Opacity = value; } }
				public bool Dimmed { get { return this._Dimmed; } set { this._Dimmed = value; } }
				private void SetupAnimations()
				{
					Animation_X = new RenvaVex.Common.Skinning.AnimationElement(this.Parent.Animator, 0, AnimationFrames);
					Animation_X.Tick += delegate(object sender, EventArgs e) { this.X = (int)Math.Round(Animation_X.Value); };

					Animation_Y = new RenvaVex.Common.Skinning.AnimationElement(this.Parent.Animator, 0, AnimationFrames);
					Animation_Y.Tick += delegate(object sender, EventArgs e) { this.Y = (int)Math.Round(Animation_Y.Value); };

					Animation_CX = new RenvaVex.Common.Skinning.AnimationElement(this.Parent.Animator, 0, AnimationFrames);
					Animation_CX.Tick += delegate(object sender, EventArgs e) { this.CX = (int)Math.Round(Animation_CX.Value); };

					Animation_CY = new RenvaVex.Common.Skinning.AnimationElement(this.Parent.Animator, 0, AnimationFrames);
					Animation_CY.Tick += delegate(object sender, EventArgs e) { this.CY = (int)Math.Round(Animation_CY.Value); };

					Animation_Opacity = new RenvaVex.Common.Skinning.AnimationElement(this.Parent.Animator, 0, AnimationFrames);
					Animation_Opacity.Tick += delegate(object sender, EventArgs e) { this.Opacity = (int)Math.Round(Animation_Opacity.Value); };
				}

				public void SetOpacity(int Opacity) { SetOpacity(Opacity, false); }
				public void SetOpacity(int Opacity, bool Reset) { if (!OpacityInitalized || Reset) { Animation_Opacity.Reset(Opacity); OpacityInitalized = true; } Animation_Opacity.TransitionTo(Opacity); }

				public void SetBounds(int x, int y, int cx, int cy)
				{
					if (!BoundsInitalized)
					{
						Animation_X.Reset(x);
						Animation_Y.Reset(y);
						Animation_CX.Reset(cx);
						Animation_CY.Reset(cy);
						BoundsInitalized = true;
					}
					Animation_X.TransitionTo(x);
					Animation_Y.TransitionTo(y);
					Animation_CX.TransitionTo(cx);
					Animation_CY.TransitionTo(cy);
				}
				public event EventHandler Disposed
				{
					add { EventHandler InitialValue, CurrentValue = this.DisposingDelegate; do { InitialValue = CurrentValue; CurrentValue = Interlocked.CompareExchange(ref this.DisposingDelegate, InitialValue + value, InitialValue); } while (!object.ReferenceEquals(CurrentValue, InitialValue)); }
					remove { EventHandler InitialValue, CurrentValue = this.DisposingDelegate; do { InitialValue = CurrentValue; CurrentValue = Interlocked.CompareExchange(ref this.DisposingDelegate, InitialValue - value, InitialValue); } while (!object.ReferenceEquals(CurrentValue, InitialValue)); }
				}
				public void FadeOutAndDispose()
				{
					Animation_Opacity.Finished += delegate(Object sender, EventArgs e) { Dispose(); };
					Animation_Opacity.TransitionTo(0);
				}
				public void Dispose()
				{
					if (this.DisposingDelegate != null) this.DisposingDelegate(this, new EventArgs());
					this.DisposingDelegate = null;
					Animation_X.Dispose();
					Animation_Y.Dispose();
					Animation_CX.Dispose();
					Animation_CY.Dispose();
					Animation_Opacity.Dispose();
					if (_Image16 != null) _Image16.Dispose();
					if (_Image32 != null) _Image32.Dispose();
					_Image16 = null; _Image32 = null;
					Parent = null;
				}

				public override string ToString() { return Path; }
			}

			#endregion
		}

		#endregion

		#region SuperIcon - Newer 3

		/// <summary>
		/// Group icon using bitmaps instead of real running apps.
		/// </summary>
		private class SuperIcon3
		{
			private const int IconPadding = 2; // px padding around the outside of the icon
			private const int SpaceBetweenIconsX = 2; // space between the icons
			private const int SpaceBetweenIconsY = 1; // space between the icons

			private Bitmap BaseIcon; // the icon bitmap we use for a base
			private TaskbarDock.ShellIntegrationInterface.TaskbarItem Item;
			private MethodInvoker EnabledChangedDelegate;
			private bool _Enabled = false; // enabled logic

			private RenvaVex.Common.Skinning.AnimationTimer Animator = new RenvaVex.Common.Skinning.AnimationTimer();
			private int IconSizeLast = 0;
			private int LastRunningAppCount = 0;

			private List<AnimatingIcon> Icons = new List<AnimatingIcon>();
			private List<AnimatingIcon> IconsDrawing = new List<AnimatingIcon>();

			public SuperIcon3(TaskbarDock.ShellIntegrationInterface.TaskbarItem Item)
			{
				this.Item = Item;
				this.Item.OpenLinksTrackingEnabled = true;
				Animator = new RenvaVex.Common.Skinning.AnimationTimer(10);
				Animator.Tick += delegate(object sender, EventArgs e) { UpdateIconImage(); };
				HookupEvents();
				UpdateEnabled();
			}

			#region Init / Cleanup

			private void HookupEvents()
			{
				this.EnabledChanged += UpdateIcon;

				Item.OpenLinksChanged += delegate(TaskbarDock.ShellIntegrationInterface.TaskbarItem Item) { UpdateIcon(); };
				Item.BinnedLinksChanged += delegate(TaskbarDock.ShellIntegrationInterface.TaskbarItem Item) { UpdateEnabled(); };
				Item.IconNeedsUpdating += delegate(TaskbarDock.ShellIntegrationInterface.TaskbarItem Item) { UpdateIcon(); };
				Item.IsPinnedChanged += delegate(TaskbarDock.ShellIntegrationInterface.TaskbarItem Item) { UpdateEnabled(); };
				Item.IsDraggingChanged += delegate(TaskbarDock.ShellIntegrationInterface.TaskbarItem Item) { UpdateEnabled(); };

				TaskbarDock.ShellIntegrationInterface.TaskbarItem.OpenLinkLiveOrderingChanged += UpdateIcon;
				TaskbarDock.ShellIntegrationInterface.Taskbar.TaskbarModeChanged += UpdateEnabled;
				Item.IsPinnedTrackingEnabled = true;
			}

			private void UnhookEvents()
			{
				TaskbarDock.ShellIntegrationInterface.TaskbarItem.OpenLinkLiveOrderingChanged -= UpdateIcon;
				TaskbarDock.ShellIntegrationInterface.Taskbar.TaskbarModeChanged -= UpdateEnabled;
				this.EnabledChangedDelegate = null;
			}

			public void Dispose()
			{
				UnhookEvents();
				ClearAllIcons();
			}

			private void ClearAllIcons()
			{
				IconSizeLast = 0; LastRunningAppCount = 0;
				if (Icons.Count == 0 && IconsDrawing.Count == 0) return;

				List<AnimatingIcon> ExistingIcons, ExistingIconsDrawing;
				bool Locked = false;
				try
				{
					Monitor.Enter(this, ref Locked);
					ExistingIcons = this.Icons;
					ExistingIconsDrawing = this.IconsDrawing;
					this.Icons = new List<AnimatingIcon>();
					this.IconsDrawing = new List<AnimatingIcon>();
					foreach (AnimatingIcon Icon in ExistingIcons)
					{
						Icon.Dispose();
						if (ExistingIconsDrawing.Contains(Icon)) ExistingIconsDrawing.Remove(Icon);
					}
					foreach (AnimatingIcon Icon in ExistingIconsDrawing)
					{
						Icon.Dispose();
					}
					Animator.Dispose();
				}
				finally
				{
					if (Locked) Monitor.Exit(this);
				}

			}

			#endregion

			private bool LiveOrdering
			{
				get
				{
					return TaskbarDock.ShellIntegrationInterface.TaskbarItem.OpenLinkLiveOrdering;
				}
			}

			#region Enable / Disable Logic

			private event MethodInvoker EnabledChanged
			{
				add { MethodInvoker InitialValue, CurrentValue = this.EnabledChangedDelegate; do { InitialValue = CurrentValue; CurrentValue = Interlocked.CompareExchange(ref this.EnabledChangedDelegate, InitialValue + value, InitialValue); } while (!object.ReferenceEquals(CurrentValue, InitialValue)); }
				remove { MethodInvoker InitialValue, CurrentValue = this.EnabledChangedDelegate; do { InitialValue = CurrentValue; CurrentValue = Interlocked.CompareExchange(ref this.EnabledChangedDelegate, InitialValue - value, InitialValue); } while (!object.ReferenceEquals(CurrentValue, InitialValue)); }
			}

			private bool Enabled
			{
				get { return this._Enabled; }
				set
				{
					if (this._Enabled == value) return; // nothing to do
					this._Enabled = value;
					if (this.EnabledChangedDelegate != null) this.EnabledChangedDelegate();
				}
			}

			private void UpdateEnabled()
			{
				if (BaseIcon == null) BaseIcon = Item.PinnedLinkIcon;
				Enabled = Item.IsPinned && Item.BinnedLinkPaths.Count > 0 && TaskbarDock.ShellIntegrationInterface.Taskbar.TaskbarMode == TaskbarDock.ShellIntegrationInterface.Taskbar.TaskbarModeType.Normal && !Item.IsDragging;
			}

			#endregion

			#region Dynamic Icon Image Logic

			private static AnimatingIcon FindIconInList(List<AnimatingIcon> List, string Path)
			{
				foreach (AnimatingIcon SearchIcon in List) if (SearchIcon.Path.ToLower() == Path.ToLower()) return SearchIcon;
				return null;
			}

			private void AddIcon(string Path)
			{
				bool Locked = false;
				AnimatingIcon NewIcon = new AnimatingIcon(this, Path);
				NewIcon.Disposed += delegate(object sender, EventArgs e) { bool Locked2 = false; try { Monitor.Enter(this, ref Locked2); if (IconsDrawing.Contains(NewIcon)) IconsDrawing.Remove(NewIcon); } finally { if (Locked2) Monitor.Exit(this); } };
				NewIcon.SetOpacity(0, true);
				try
				{
					Monitor.Enter(this, ref Locked);
					Icons.Add(NewIcon);
					IconsDrawing.Add(NewIcon);
				}
				finally
				{
					if (Locked) Monitor.Exit(this);
				}
			}

			private void UpdateIcon()
			{
				if (!Enabled && Icons.Count == 0 && IconsDrawing.Count == 0) return;
				bool Locked = false;
				try
				{
					Monitor.Enter(this, ref Locked);
					bool Dirty = false;
					string PinnedLink = Item.PinnedLinkPath;

					// ensure that the pinned link is at least there
					if (Icons.Count == 0 && IconsDrawing.Count == 0 && Item.PinnedLinkPath != "")
					{
						AddIcon(Item.PinnedLinkPath);
						Dirty = true;
						Icons[0].SetOpacity(255, true);
					}

					// make as list of the openned links we have
					List<AnimatingIcon> IconsNonPinned = new List<AnimatingIcon>(Icons);
					List<AnimatingIcon> IconsToFadeOut = new List<AnimatingIcon>();
					List<string> NewLinksOpen = new List<string>();
					if (Enabled)
					{
						// generate a snapshot list of the current openned apps
						NewLinksOpen = Item.OpenLinks;

						// add the new links, remove the ones we're still using off the list of possibles
						foreach (string NewLinkFromOpenLinks in NewLinksOpen)
						{
							if (FindIconInList(Icons, NewLinkFromOpenLinks) != null)
							{
								// we already have an icon for this one, remove it from the list of to-be-deleted
								if (FindIconInList(IconsNonPinned, NewLinkFromOpenLinks) != null) IconsNonPinned.Remove(FindIconInList(IconsNonPinned, NewLinkFromOpenLinks));
							}
							else
							{
								// add a new icon for it
								AddIcon(NewLinkFromOpenLinks);
								Dirty = true;
							}
						}
					}

					// remove and add to the fadeout list all the non pinned icons that aren't needed
					foreach (AnimatingIcon Icon in IconsNonPinned)
					{
						if (Icon.Path.ToLower() == PinnedLink.ToLower()) continue; // this isn't supposed to be here
						if (!Icons.Contains(Icon)) continue; // don't remove an icon that is already being faded out
						Icons.Remove(Icon);
						IconsToFadeOut.Add(Icon);
						Dirty = true;
					}

					// ensure the pinned link is at foot of the stack
					if (Icons.Count == 1 && Icons[0].Path.ToLower() == PinnedLink.ToLower())
					{
						if (FindIconInList(IconsNonPinned, PinnedLink) != null) IconsNonPinned.Remove(FindIconInList(IconsNonPinned, PinnedLink));
					}

					// fade out and remove the unused remaining items
					foreach (AnimatingIcon Icon in IconsNonPinned)
					{
						if (!Icons.Contains(Icon)) continue;
						Icons.Remove(Icon);
						IconsToFadeOut.Add(Icon);
						Dirty = true;
					}

					// track the number of running apps
					int NewRunningCount = 0;
					if (Enabled) NewRunningCount = Item.OpenLinks.Count;
					if (LastRunningAppCount != NewRunningCount)
					{
						Dirty = true;
						LastRunningAppCount = NewRunningCount;
					}

					// ensure the pinned link is there
					if (Icons.Count == 0 && Item.PinnedLinkPath != "")
					{
						AddIcon(Item.PinnedLinkPath);
						Dirty = true;
						if (IconsDrawing.Count == 1) Icons[0].SetOpacity(255, true);
					}

					// make sure that the icon sizes are up-to-date
					if (IconSizeLast != TaskbarDock.ShellIntegrationInterface.TaskbarListIcons.IconSize)
					{
						IconSizeLast = TaskbarDock.ShellIntegrationInterface.TaskbarListIcons.IconSize;
						Dirty = true;
					}

					// live ordering : ensure the icons are in the same order as the openned containers
					if (LiveOrdering && Icons.Count > 1)
					{
						// make a list of the icons in the same order as the openned channels
						List<AnimatingIcon> NewIcons = new List<AnimatingIcon>();
						if (Icons.Count == NewLinksOpen.Count)
						{
							for (int i = 0; i < NewLinksOpen.Count; i++)
							{
								AnimatingIcon IconToMatchOpenLinksEntry = FindIconInList(Icons, NewLinksOpen[i]);
								if (IconToMatchOpenLinksEntry == null) TraceLog.WriteLine("ASSERT FAILURE - Icon not found in list " + Item.Title + " / " + NewLinksOpen[i]);
								else NewIcons.Add(IconToMatchOpenLinksEntry);
							}
							if (!Utils.ListsEqual<AnimatingIcon>(Icons, NewIcons))
							{
								Dirty = true;
								Icons = NewIcons;
							}
						}
						else TraceLog.WriteLine("ASSERT FAILURE - Icons.Count != OpenLinks.Count for " + Item.Title);
					}

					if (!Dirty) return; // nothing to do!

					// setup old ones to fade out and dispose
					foreach (AnimatingIcon Icon in IconsToFadeOut) Icon.FadeOutAndDispose();

					// transition the icons to their spots
					for (int i = 0; i < Icons.Count; i++) TransitionIconToSpot(Icons[i], i, Icons.Count);
				}
				finally
				{
					if (Locked) Monitor.Exit(this);
				}

				// create the new bitmap
				UpdateIconImage();
			}

			private void TransitionIconToSpot(AnimatingIcon Icon, int SpotIndex, int IconCount)
			{
				if (Icon == null || IconCount == 0) return;

				int IconSize = TaskbarDock.ShellIntegrationInterface.TaskbarListIcons.IconSize;
				int Half = IconSize / 2;
				int IconMax = IconSize + IconPadding;

				if (IconSize <= 24)
				{
					// just show the favorite icon in this special case
					Icon.SetBounds(1, 1, IconSize, IconSize);
					if (SpotIndex == 0) Icon.SetOpacity(255);
					else Icon.SetOpacity(0);
				}
				else if (IconCount == 1)
				{
					// just display the base icon
					Icon.SetOpacity(255);
					Icon.SetBounds(1, 1, IconSize, IconSize);
				}
				else
				{
					// multiple icons, display the appropiate quadrant
					if (SpotIndex < 4) Icon.SetOpacity(255);
					else Icon.SetOpacity(0);

					if (SpotIndex == 0) Icon.SetBounds(0, 0, Half, Half);
					else if (SpotIndex == 1) Icon.SetBounds(Half + SpaceBetweenIconsX, 0, Half, Half);
					else if (SpotIndex == 2) Icon.SetBounds(0, Half + SpaceBetweenIconsY, Half, Half);
					else if (SpotIndex == 3) Icon.SetBounds(Half + SpaceBetweenIconsX, Half + SpaceBetweenIconsY, Half, Half);
				}
			}

			private void UpdateIconImage()
			{
				bool Dirty = false;
				Bitmap NewBitmap = null;

				try
				{
					bool Locked = false;
					try
					{
						Monitor.Enter(this, ref Locked);
						if (IconsDrawing == null)
						{
							Item.Icon = null;
							return;
						}
						int IconSize = TaskbarDock.ShellIntegrationInterface.TaskbarListIcons.IconSize;
						int Half = IconSize / 2;
						int IconMax = IconSize + IconPadding;

						// generate the new icon
						NewBitmap = new Bitmap(IconMax, IconMax, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
						if (NewBitmap == null) return;
						using (Graphics g = Graphics.FromImage(NewBitmap))
						{
							g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High;
							g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
							g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
							g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

							g.Clear(Color.FromArgb(0, 0, 0, 0));
							foreach (AnimatingIcon Icon in IconsDrawing) // blit all the icons
							{
								if (Icon.Image == null || Icon.Image.Width <= 0) continue; // skip nulls
								if (Icon.Opacity <= 0) continue; // nothing to draw

								if (Icon.CX <= 0 || Icon.CY <= 0) continue; // skip it

								g.DrawImage(Icon.Image, new Rectangle(Icon.X, Icon.Y, Icon.CX, Icon.CY), 0, 0, Icon.Image.Width, Icon.Image.Height, GraphicsUnit.Pixel, RenvaVex.Common.GraphicsUtils.GraphicsHelp.GetAlphaMatrix(Icon.Opacity));
								Dirty = true;
							}
						}
					}
					finally
					{
						if (Locked) Monitor.Exit(this);
					}

					// make sure we draw something
					if (Dirty) Item.SetIconWithOffset(NewBitmap, new Point(0, 0));
					else Item.Icon = null;
				}
				finally
				{
					// make sure we release the bitmap
					if (NewBitmap != null) NewBitmap.Dispose();
					NewBitmap = null;
				}
			}

			/// <summary>
			/// A single icon that transitions between 2 positions / opactiy levels
			/// </summary>
			private class AnimatingIcon : IDisposable
			{
				private const int AnimationFrames = 20;
				private RenvaVex.Common.Skinning.AnimationElement Animation_X;
				private RenvaVex.Common.Skinning.AnimationElement Animation_Y;
				private RenvaVex.Common.Skinning.AnimationElement Animation_CX;
				private RenvaVex.Common.Skinning.AnimationElement Animation_CY;
				private RenvaVex.Common.Skinning.AnimationElement Animation_Opacity;
				private EventHandler DisposingDelegate;

				public string Path { get { return this._Path; } private set { this._Path = value; } } private string _Path = ""; // the path and file to load the icon from
				public Bitmap Image { get { if (this.CX <= 16 && this._Image16 != null) return this._Image16; return this._Image32; } } // the image we want to animate movement of
				private Bitmap _Image16 = null, _Image32 = null;

				private SuperIcon3 Parent = null; // parent group we need to access to lock
				private int _X = 0, _Y = 0, _CX = 0, _CY = 0, _Opacity = 0; // where we are today
				private bool BoundsInitalized = false, OpacityInitalized = false;

				public AnimatingIcon(SuperIcon3 Parent, string Path)
				{
					this.Path = Path;
					this.Parent = Parent;
					this._Image16 = TaskbarDock.ShellUtils.ShellUtils.LoadIconOfFile(Path, IntPtr.Zero, 16);
					this._Image32 = TaskbarDock.ShellUtils.ShellUtils.LoadIconOfFile(Path, IntPtr.Zero, 32);
					SetupAnimations();
				}

				public int X { get { return this._X; } private set { this._X = value; } }
				public int Y { get { return this._Y; } private set { this._Y = value; } }
				public int CX { get { return this._CX; } private set { this._CX = value; } }
				public int CY { get { return this._CY; } private set { this._CY = value; } }
				public int Opacity { get { return this._Opacity; } private set { this._Opacity = value; } }
				private void SetupAnimations()
				{
					Animation_X = new RenvaVex.Common.Skinning.AnimationElement(this.Parent.Animator, 0, AnimationFrames);
					Animation_X.Tick += delegate(object sender, EventArgs e) { this.X = (int)Math.Round(Animation_X.Value); };

					Animation_Y = new RenvaVex.Common.Skinning.AnimationElement(this.Parent.Animator, 0, AnimationFrames);
					Animation_Y.Tick += delegate(object sender, EventArgs e) { this.Y = (int)Math.Round(Animation_Y.Value); };

					Animation_CX = new RenvaVex.Common.Skinning.AnimationElement(this.Parent.Animator, 0, AnimationFrames);
					Animation_CX.Tick += delegate(object sender, EventArgs e) { this.CX = (int)Math.Round(Animation_CX.Value); };

					Animation_CY = new RenvaVex.Common.Skinning.AnimationElement(this.Parent.Animator, 0, AnimationFrames);
					Animation_CY.Tick += delegate(object sender, EventArgs e) { this.CY = (int)Math.Round(Animation_CY.Value); };

					Animation_Opacity = new RenvaVex.Common.Skinning.AnimationElement(this.Parent.Animator, 0, AnimationFrames);
					Animation_Opacity.Tick += delegate(object sender, EventArgs e) { this.Opacity = (int)Math.Round(Animation_Opacity.Value); };
				}

				public void SetOpacity(int Opacity) { SetOpacity(Opacity, false); }
				public void SetOpacity(int Opacity, bool Reset) { if (!OpacityInitalized || Reset) { Animation_Opacity.Reset(Opacity); OpacityInitalized = true; } Animation_Opacity.TransitionTo(Opacity); }

				public void SetBounds(int x, int y, int cx, int cy)
				{
					if (!BoundsInitalized)
					{
						Animation_X.Reset(x);
						Animation_Y.Reset(y);
						Animation_CX.Reset(cx);
						Animation_CY.Reset(cy);
						BoundsInitalized = true;
					}
					Animation_X.TransitionTo(x);
					Animation_Y.TransitionTo(y);
					Animation_CX.TransitionTo(cx);
					Animation_CY.TransitionTo(cy);
				}
				public event EventHandler Disposed
				{
					add { EventHandler InitialValue, CurrentValue = this.DisposingDelegate; do { InitialValue = CurrentValue; CurrentValue = Interlocked.CompareExchange(ref this.DisposingDelegate, InitialValue + value, InitialValue); } while (!object.ReferenceEquals(CurrentValue, InitialValue)); }
					remove { EventHandler InitialValue, CurrentValue = this.DisposingDelegate; do { InitialValue = CurrentValue; CurrentValue = Interlocked.CompareExchange(ref this.DisposingDelegate, InitialValue - value, InitialValue); } while (!object.ReferenceEquals(CurrentValue, InitialValue)); }
				}
				public void FadeOutAndDispose()
				{
					Animation_Opacity.Finished += delegate(Object sender, EventArgs e) { Dispose(); };
					Animation_Opacity.TransitionTo(0);
				}
				public void Dispose()
				{
					if (this.DisposingDelegate != null) this.DisposingDelegate(this, new EventArgs());
					this.DisposingDelegate = null;
					Animation_X.Dispose();
					Animation_Y.Dispose();
					Animation_CX.Dispose();
					Animation_CY.Dispose();
					Animation_Opacity.Dispose();
					if (_Image16 != null) _Image16.Dispose();
					if (_Image32 != null) _Image32.Dispose();
					_Image16 = null; _Image32 = null;
					Parent = null;
				}

				public override string ToString() { return Path; }
			}

			#endregion
		}

		#endregion
		#region SuperIcon - Newer 4

		/// <summary>
		/// Group icon using bitmaps instead of real running apps.
		/// </summary>
		private class SuperIcon4
		{
			private const bool BringRunningToFront = false;
			private const double FadedIconOpacity = 0.2;
			private const int IconPadding = 2; // px padding around the outside of the icon
			private const int SpaceBetweenIconsX = 2; // space between the icons
			private const int SpaceBetweenIconsY = 1; // space between the icons

			private TaskbarDock.ShellIntegrationInterface.TaskbarItem Item;
			private TaskbarDockUI.Controls.FolderDataSource DataSource;
			private MethodInvoker EnabledChangedDelegate;
			private MethodInvoker TaskbarModeChangedDelegate;
			private bool _Enabled = false; // enabled logic

			private RenvaVex.Common.Skinning.AnimationTimer Animator;
			private int IconSizeLast = 0;
			private int LastRunningAppCount = 0;
			private bool UpdatingSettings_TransparencyOnly = false; // if we are currently updating the settings due to a transparency only change (allows us to whisk into action)
			private System.DateTime TimeOfLastSettingsChangeUpdate = DateTime.MinValue; // the time of the last settings change update, used to throttle updates
			private int StyleIdleLast = 0; // used to detect settings changes
			private int StyleRunningLast = 0; // used to detect settings changes
			private int StyleTransparencyLast = 0; // used to detect settings changes
			private bool FinishedInitalizing = false;

			private List<AnimatingIcon> Icons = new List<AnimatingIcon>();
			private List<AnimatingIcon> IconsDrawing = new List<AnimatingIcon>();
			private List<string> IconsDrawingHilighted = new List<string>();

			public SuperIcon4(TaskbarDock.ShellIntegrationInterface.TaskbarItem Item)
			{
				this.Item = Item;
				this.Item.OpenLinksTrackingEnabled = true;
				Animator = new RenvaVex.Common.Skinning.AnimationTimer(10);
				// The shared timer ticks at 10 while any animation element runs. Each tick redraws
				// the composite, but only after construction has finished, so half-built lists are
				// never drawn.
				Animator.Tick += delegate(object sender, EventArgs e) { if (FinishedInitalizing) { UpdateIconImage(); } }; 
				// Loaded with a second argument of false. It supplies the user's ordering of the
				// bin folder, which is reloaded on each UpdateIcon in overlay mode.
				DataSource = new TaskbarDockUI.Controls.FolderDataSource(Item.BinFolder, false);
				HookupEvents();
				// Each of these runs twice. The first UpdateEnabled can flip Enabled, which raises
				// EnabledChanged and calls UpdateIcon while the lists are still being seeded. The
				// second pass runs against the state the first pass left behind.
				UpdateEnabled(); UpdateEnabled();
				UpdateIcon(); UpdateIcon();
				// Drawing is gated on this flag. It must only be set after the icon lists and
				// bounds have been seeded, and the following UpdateIconImage produces the first
				// real bitmap.
				FinishedInitalizing = true;
				UpdateIconImage();
			}

			#region Init / Cleanup

			private void HookupEvents()
			{
				this.EnabledChanged += UpdateIcon;

				Item.OpenLinksChanged += delegate(TaskbarDock.ShellIntegrationInterface.TaskbarItem Item) { UpdateIcon(); };
				Item.BinnedLinksChanged += delegate(TaskbarDock.ShellIntegrationInterface.TaskbarItem Item) { UpdateEnabled(); UpdateIcon(); };
				Item.IconNeedsUpdating += delegate(TaskbarDock.ShellIntegrationInterface.TaskbarItem Item) { UpdateIcon(); };
				Item.IsPinnedChanged += delegate(TaskbarDock.ShellIntegrationInterface.TaskbarItem Item) { UpdateEnabled(); };
				Item.OverlayIconChanged += delegate(TaskbarDock.ShellIntegrationInterface.TaskbarItem Item) { UpdateIconImage(); };
				Item.Removed += delegate(TaskbarDock.ShellIntegrationInterface.TaskbarItem Item) { Dispose(); };

				TaskbarDock.ShellIntegrationInterface.TaskbarItem.OpenLinkLiveOrderingChanged += UpdateIcon;
				// Both steps are needed on a mode change. UpdateEnabled alone only reaches
				// UpdateIcon when Enabled actually flips, yet the open list is cleared whenever
				// the mode is not Normal.
				TaskbarModeChangedDelegate = delegate { UpdateEnabled(); UpdateIcon(); };
				TaskbarDock.ShellIntegrationInterface.Taskbar.TaskbarModeChanged += TaskbarModeChangedDelegate;
				TaskbarDock.ShellIntegrationInterface.PopupsAndSettings.BinnedLinkOrderChanged += UpdateIcon;
				// This is a static event, so it keeps this instance reachable until UnhookEvents
				// removes the handler.
				TaskbarDock.ShellIntegrationInterface.TaskbarItem.IsReadyChanged += UpdateEnabled;
				TaskbarDock.ShellIntegrationInterface.Taskbar.SettingsChanged += Taskbar_SettingsChanged;
				// This seeds the Last* style values before any SettingsChanged arrives. Without
				// it, the first settings notification would always look like a change to all three
				// styles.
				Taskbar_SettingsChanged_Setup();
				Item.IsPinnedTrackingEnabled = true;
			}



			private void UnhookEvents()
			{
				TaskbarDock.ShellIntegrationInterface.TaskbarItem.OpenLinkLiveOrderingChanged -= UpdateIcon;
				TaskbarDock.ShellIntegrationInterface.Taskbar.TaskbarModeChanged -= TaskbarModeChangedDelegate;
				TaskbarDock.ShellIntegrationInterface.PopupsAndSettings.BinnedLinkOrderChanged -= UpdateIcon;
				TaskbarDock.ShellIntegrationInterface.TaskbarItem.IsReadyChanged -= UpdateEnabled;
				TaskbarDock.ShellIntegrationInterface.Taskbar.SettingsChanged -= Taskbar_SettingsChanged;
				this.EnabledChangedDelegate = null;
			}

			public void Dispose()
			{
				UnhookEvents();
				ClearAllIcons();
			}

			/// <summary>
			/// The counters are reset first, so a later update treats the size and running count as
			/// changed. It returns early, after disposing the shared timer, when nothing is held.
			/// </summary>
			private void ClearAllIcons()
			{
				IconSizeLast = 0; LastRunningAppCount = 0;
				if (Icons.Count == 0 && IconsDrawing.Count == 0) { Animator.Dispose(); return; }

				List<AnimatingIcon> ExistingIcons, ExistingIconsDrawing;
				bool Locked = false;
				try
				{
					Monitor.Enter(this, ref Locked);
					// The lists are swapped for empty ones before disposing. Disposed handlers
					// then look in the new lists, and the loops enumerate the old ones safely.
					ExistingIcons = this.Icons;
					ExistingIconsDrawing = this.IconsDrawing;
					this.Icons = new List<AnimatingIcon>();
					this.IconsDrawing = new List<AnimatingIcon>();
					foreach (AnimatingIcon Icon in ExistingIcons)
					{
						Icon.Dispose();
						// Shared icons are removed from the drawing list so they are not disposed
						// twice in the next loop.
						if (ExistingIconsDrawing.Contains(Icon)) ExistingIconsDrawing.Remove(Icon);
					}
					foreach (AnimatingIcon Icon in ExistingIconsDrawing)
					{
						Icon.Dispose();
					}
					// The shared timer is disposed last, after every element attached to it has
					// been disposed.
					Animator.Dispose();
				}
				finally
				{
					if (Locked) Monitor.Exit(this);
				}

			}

			private void Taskbar_SettingsChanged_Setup()
			{
				StyleIdleLast = Settings.StyleIdle;
				StyleRunningLast = Settings.StyleRunning;
				StyleTransparencyLast = Settings.StyleTransparency;
			}

			/// <summary>
			/// Runs on every taskbar settings notification. It acts only when the idle, running or
			/// transparency style differs from the last recorded values.
			/// </summary>
			private void Taskbar_SettingsChanged()
			{
				// quick test to see if the settings really did change
				if (StyleIdleLast == Settings.StyleIdle && StyleRunningLast == Settings.StyleRunning && StyleTransparencyLast == Settings.StyleTransparency) return;

				// check to see if just the transparency changed so that we can speed transition this
				bool OnlyTransparencyChanged = false;
				// A transparency-only change is flagged so that SetOpacity snaps instead of
				// fading.
				if (StyleIdleLast == Settings.StyleIdle && StyleRunningLast == Settings.StyleRunning && StyleTransparencyLast != Settings.StyleTransparency) OnlyTransparencyChanged = true;

				StyleIdleLast = Settings.StyleIdle;
				StyleRunningLast = Settings.StyleRunning;
				StyleTransparencyLast = Settings.StyleTransparency;

				// throttle the update speed
				TimeSpan SpanSinceLastUpdate = System.DateTime.Now - TimeOfLastSettingsChangeUpdate;
				TimeOfLastSettingsChangeUpdate = System.DateTime.Now;
				// For example, if the previous change was 30 ms ago, this change is redrawn only 50 ms
				// later, below. The recorded style values are already updated, so a later identical
				// notification returns early at the quick test.
				MethodInvoker Redraw = delegate
				{
					// This flag is read by AnimatingIcon.SetOpacity during UpdateIcon. It must be
					// set before UpdateIcon(true) and cleared right after, or later normal updates
					// would also skip their fades.
					UpdatingSettings_TransparencyOnly = OnlyTransparencyChanged;
					UpdateEnabled();
					// Forced, because a style change alters opacity and layout even when the set
					// of icons is unchanged.
					UpdateIcon(true);
					UpdatingSettings_TransparencyOnly = false;
				};
				if (SpanSinceLastUpdate.TotalMilliseconds >= 50)
				{
					Redraw();
				}
				else
				{
					// Drawn 50 ms later, unless a newer change has come in by then and takes its place.
					DateTime TimeOfThisChange = TimeOfLastSettingsChangeUpdate;
					TaskbarDock.Utils.QuickTimer(50, delegate { if (TimeOfThisChange == TimeOfLastSettingsChangeUpdate) Redraw(); });
				}
			}

			#endregion

			private bool LiveOrdering
			{
				get
				{
					return TaskbarDock.ShellIntegrationInterface.TaskbarItem.OpenLinkLiveOrdering;
				}
			}

			#region Enable / Disable Logic

			private event MethodInvoker EnabledChanged
			{
				// A lock-free add. The combined delegate is only stored if no other thread
				// replaced the field in the meantime, and otherwise it retries.
				add { MethodInvoker InitialValue, CurrentValue = this.EnabledChangedDelegate; do { InitialValue = CurrentValue; CurrentValue = Interlocked.CompareExchange(ref this.EnabledChangedDelegate, InitialValue + value, InitialValue); } while (!object.ReferenceEquals(CurrentValue, InitialValue)); }
				remove { MethodInvoker InitialValue, CurrentValue = this.EnabledChangedDelegate; do { InitialValue = CurrentValue; CurrentValue = Interlocked.CompareExchange(ref this.EnabledChangedDelegate, InitialValue - value, InitialValue); } while (!object.ReferenceEquals(CurrentValue, InitialValue)); }
			}

			private bool Enabled
			{
				get { return this._Enabled; }
				set
				{
					if (this._Enabled == value) return; // nothing to do
					this._Enabled = value;
					// Raised only on a real change, so repeated UpdateEnabled calls with the same
					// result do not trigger UpdateIcon.
					if (this.EnabledChangedDelegate != null) this.EnabledChangedDelegate();
				}
			}

			private void UpdateEnabled()
			{
				// The pinned link's icon is captured once and reused as the backplate drawn under
				// the minis in running styles 1 and 2.
				if (BaseIcon == null) BaseIcon = Item.PinnedLinkIcon;
				// StyleRunning 0 turns the group composite off entirely. Values 1 and 2 need the
				// item ready, pinned, with a non-empty bin and not being dragged. Higher values
				// with a non-zero idle style stay enabled during a drag.
				if (Settings.StyleRunning == 0) Enabled = false;
				else if (Settings.StyleRunning < 3)
					Enabled = TaskbarDock.ShellIntegrationInterface.TaskbarItem.IsReady && Item.IsPinned && Item.BinnedLinkPaths.Count > 0 &&
						!Item.IsDragging;
				else if (Settings.StyleIdle == 0) Enabled = TaskbarDock.ShellIntegrationInterface.TaskbarItem.IsReady && Item.IsPinned && Item.BinnedLinkPaths.Count > 0 && !Item.IsDragging;
				else Enabled = TaskbarDock.ShellIntegrationInterface.TaskbarItem.IsReady && Item.IsPinned && Item.BinnedLinkPaths.Count > 0; 

			}

			#endregion

			#region Dynamic Icon Image Logic

			/// <summary>
			/// Paths are compared case-insensitively by lower-casing both sides. This returns the
			/// first match, or null.
			/// </summary>
			private static AnimatingIcon FindIconInList(List<AnimatingIcon> List, string Path)
			{
				foreach (AnimatingIcon SearchIcon in List) if (SearchIcon.Path.ToLower() == Path.ToLower()) return SearchIcon;
				return null;
			}

			private void AddIcon(string Path)
			{
				bool Locked = false;
				AnimatingIcon NewIcon = new AnimatingIcon(this, Path);
				// The handler takes the parent lock, because a fade can finish on the timer while
				// UpdateIcon holds or wants the lock. Monitor is re-entrant, so a Dispose made
				// under the lock also works.
				NewIcon.Disposed += delegate(object sender, EventArgs e) { bool Locked2 = false; try { Monitor.Enter(this, ref Locked2); if (IconsDrawing.Contains(NewIcon)) IconsDrawing.Remove(NewIcon); } finally { if (Locked2) Monitor.Exit(this); } };
				// A new icon starts transparent, so its first transition fades it in.
				NewIcon.SetOpacity(0, true);
				try
				{
					Monitor.Enter(this, ref Locked);
					Icons.Add(NewIcon);
					IconsDrawing.Add(NewIcon);
				}
				finally
				{
					if (Locked) Monitor.Exit(this);
				}
			}


			private void UpdateIcon() { UpdateIcon(false); }
			private void UpdateIcon(bool ForceUpdate)
			{
				// When disabled with nothing left to animate, there is nothing to draw or fade
				// out. While icons still exist, the method continues so they can fade out.
				if (!Enabled && Icons.Count == 0 && IconsDrawing.Count == 0) return;
				bool Locked = false;
				try
				{
					Monitor.Enter(this, ref Locked);
					bool Dirty = false;
					// Forced updates still run the layout pass below even when no icon was added,
					// removed or reordered.
					if (ForceUpdate) Dirty = true; // force an update, usually because the settings have changed
					string PinnedLink = Item.PinnedLinkPath;
					if (Icons.Count == 0 && IconsDrawing.Count == 0 && Item.PinnedLinkPath != "") // ensure that the pinned link is at least there
					{
						AddIcon(Item.PinnedLinkPath);
						Dirty = true;
						// The very first icon snaps to full opacity. It is the whole picture when
						// nothing else is shown, so it must not fade in from 0.
						Icons[0].SetOpacity(255, true);
					}
					// check for log2log updates where the target doesn't equal the path as posible first
					string PinnedLinkBin = "";
					// A pinned link whose file name also exists in the bin folder is matched under
					// its bin path. Open links pointing at that bin copy are then renamed to the
					// pinned path, so they map onto the same icon.
					try
					{
						// FileInfo throws on malformed paths, hence the surrounding catch. Any
						// failure leaves PinnedLinkBin empty, which falls back to the pinned path
						// itself.
						if (Item.PinnedLinkPath != "") PinnedLinkBin = Path.Combine(Item.BinFolder, new FileInfo(Item.PinnedLinkPath).Name);
						if (!File.Exists(PinnedLinkBin)) PinnedLinkBin = "";
					}
					catch { }
					if (PinnedLinkBin == "") PinnedLinkBin = Item.PinnedLinkPath;
					// A copy is taken so that the renaming below and the Clear in non-Normal mode
					// do not alter the item's own list.
					List<string> NewLinksOpen = new List<string>(Item.OpenLinks);
					for (int i = 0; i < NewLinksOpen.Count; i++) // slight post adjustment to the list, to fix the log2log scenario
					{
						if (NewLinksOpen[i].ToLower() == PinnedLinkBin.ToLower()) NewLinksOpen[i] = Item.PinnedLinkPath;
					}

					// Outside Normal taskbar mode, nothing counts as open. The picture falls back
					// to the idle style.
					if (TaskbarDock.ShellIntegrationInterface.Taskbar.TaskbarMode != TaskbarDock.ShellIntegrationInterface.Taskbar.TaskbarModeType.Normal) NewLinksOpen.Clear();

					List<AnimatingIcon> IconsToFadeOut = new List<AnimatingIcon>();
					bool HasOpenedApps = NewLinksOpen.Count > 0;
					// Running style 0, or the idle state with idle style 0, shows only the pinned
					// app icon. Every other icon fades out, while the pinned one is left in place.
					if (Settings.StyleRunning == 0 || (!HasOpenedApps && Settings.StyleIdle == 0))
					{
						// off, use the app icon only
						foreach (AnimatingIcon Candidate in Icons) // finish siderails mode display (if required)
						{
							if (Candidate.Path.ToLower() == Item.PinnedLinkPath.ToLower()) continue; // leave this one alone
							IconsToFadeOut.Add(Candidate);
							Dirty = true;
						}
						// Removal happens in a second loop because Icons cannot be modified while
						// the first loop enumerates it.
						foreach (AnimatingIcon Candidate in IconsToFadeOut)
						{
							if (Icons.Contains(Candidate)) Icons.Remove(Candidate);
						}
						// The highlight list always mirrors the current open links, so a later
						// switch to a quadrant style starts with the right highlights.
						IconsDrawingHilighted = NewLinksOpen;
					}
					else if (Settings.StyleRunning == 1 || Settings.StyleRunning == 2)
					{
						// little glow beneath the icon
						// make as list of the openned links we have
						List<AnimatingIcon> IconsNonPinned = new List<AnimatingIcon>(Icons);
						List<string> NewLinksBinned = new List<string>();
						if (Enabled)
						{
							// generate a snapshot list of the current openned and favorited apps
							NewLinksBinned = NewLinksOpen;

							// add the new links, remove the ones we're still using off the list of possibles
							// (which remaining items are the ones that should be faded out)
							foreach (string NewLinkFromOpenLinks in NewLinksBinned)
							{
								if (FindIconInList(Icons, NewLinkFromOpenLinks) != null)
								{
									// we already have an icon for this one, remove it from the list of to-be-deleted
									if (FindIconInList(IconsNonPinned, NewLinkFromOpenLinks) != null) IconsNonPinned.Remove(FindIconInList(IconsNonPinned, NewLinkFromOpenLinks));
								}
								else
								{
									// add a new icon for it
									AddIcon(NewLinkFromOpenLinks);
									Dirty = true;
								}
							}
						}

						// remove and add to the fadeout list all the non pinned icons that aren't needed
						foreach (AnimatingIcon Icon in IconsNonPinned)
						{
							if (Icon.Path.ToLower() == PinnedLink.ToLower()) continue; // this isn't supposed to be here
							if (!Icons.Contains(Icon)) continue; // don't remove an icon that is already being faded out
							Icons.Remove(Icon);
							IconsToFadeOut.Add(Icon);
							Dirty = true;
						}


						// ensure the pinned link is at foot of the stack
						if (Icons.Count == 1 && Icons[0].Path.ToLower() == PinnedLink.ToLower())
						{
							if (FindIconInList(IconsNonPinned, PinnedLink) != null) IconsNonPinned.Remove(FindIconInList(IconsNonPinned, PinnedLink));
						}

						// fade out and remove the unused remaining items
						foreach (AnimatingIcon Icon in IconsNonPinned)
						{
							if (!Icons.Contains(Icon)) continue;
							Icons.Remove(Icon);
							IconsToFadeOut.Add(Icon);
							Dirty = true;
						}

						IconsDrawingHilighted = NewLinksOpen;
					}
					else
					{
						// openned items half transparent overlay
						DataSource.Reload();
						List<string> OrderList = DataSource.GetList();
						for (int i = 0; i < OrderList.Count; i++) // slight post adjustment to the list, to fix the log2log scenario
						{
							// Entries in the folder ordering that are the bin copy of the pinned
							// link are renamed to the pinned path, so reordering treats them as
							// the same item.
							if (OrderList[i].ToLower() == PinnedLinkBin.ToLower()) OrderList[i] = Item.PinnedLinkPath;
						}

						// add or remove Icons based on the assigned links
						// make as list of the openned links we have
						List<AnimatingIcon> IconsNonPinned = new List<AnimatingIcon>(Icons);
						List<string> NewLinksBinned = new List<string>();
						// This unordered copy is kept to compare against the current highlights.
						// NewLinksOpen itself is reordered below.
						List<string> NewLinksOpenCopy = new List<string>(NewLinksOpen);
						if (Enabled)
						{	
							bool Reorder = true;

							// use a consistant order
							Utils.ReOrderListCaseInsensitive<string>(NewLinksOpen, OrderList);

							// generate a snapshot list of the current openned and favorited apps
							List<string> Combine = new List<string>();
							// The pinned link is always first before reordering, so it is present
							// even when the bin holds only other links.
							Combine.Add(Item.PinnedLinkPath); //  make sure the pinned link is there
							foreach (TaskbarDock.API.ITaskbarLink Link in Item.BinnedLinks) Combine.Add(Link.LinkPath);
							if (Reorder) Utils.ReOrderListCaseInsensitive<string>(Combine, OrderList);
							foreach (string Search in Combine)
							{
								// Duplicates are skipped case-insensitively, and the list is
								// capped at four because only four quadrants are drawn.
								if (Utils.ListsContainsCaseInsensitive(NewLinksBinned, Search)) continue;
								if (NewLinksBinned.Count == 4) break;
								NewLinksBinned.Add(Search);
							}

							// add in the live linked items
							Utils.ReOrderListCaseInsensitive<string>(NewLinksOpen, OrderList);

							// final list : items in the list that are opened
							List<string> FinalList = new List<string>();
							foreach (string Search in NewLinksOpen)
							{
								FinalList.Add(Search);
								// At most four open items are considered for taking over
								// quadrants.
								if (FinalList.Count == 4) break;
							}

							// collect the opened items that are not already in the list
							List<string> ItemsTaken = new List<string>();
							foreach (string Search in FinalList)
							{
								// Open items already shown in a quadrant need no slot.
								if (Utils.ListsContainsCaseInsensitive(NewLinksBinned, Search)) continue; // we already have this item
								ItemsTaken.Add(Search);
							}

							// fill in unavaliable items with open ones
							for (int i = NewLinksBinned.Count - 1; i >= 0; i--)
							{
								if (ItemsTaken.Count <= 0) break;
								// Entries that are open stay. Only idle quadrants are given away.
								if (Utils.ListsContainsCaseInsensitive(NewLinksOpen, NewLinksBinned[i])) continue;
								NewLinksBinned[i] = ItemsTaken[ItemsTaken.Count-1];
								ItemsTaken.RemoveAt(ItemsTaken.Count-1);
							}

							// final items
							foreach (string NewLinkFromOpenLinks in NewLinksBinned)
							{
								if (FindIconInList(Icons, NewLinkFromOpenLinks) != null)
								{
									// we already have an icon for this one, remove it from the list of to-be-deleted
									if (FindIconInList(IconsNonPinned, NewLinkFromOpenLinks) != null) IconsNonPinned.Remove(FindIconInList(IconsNonPinned, NewLinkFromOpenLinks));
								}
								else
								{
									// add a new icon for it
									AddIcon(NewLinkFromOpenLinks);
									Dirty = true;
								}
							}
						}

						// remove and add to the fadeout list all the non pinned icons that aren't needed
						foreach (AnimatingIcon Icon in IconsNonPinned)
						{
							if (Icon.Path.ToLower() == PinnedLink.ToLower()) continue; // this isn't supposed to be here
							if (!Icons.Contains(Icon)) continue; // don't remove an icon that is already being faded out
							Icons.Remove(Icon);
							IconsToFadeOut.Add(Icon);
							Dirty = true;
						}

						// ensure the pinned link is at foot of the stack
						if (Icons.Count == 1 && Icons[0].Path.ToLower() == PinnedLink.ToLower())
						{
							if (FindIconInList(IconsNonPinned, PinnedLink) != null) IconsNonPinned.Remove(FindIconInList(IconsNonPinned, PinnedLink));
						}

						// fade out and remove the unused remaining items
						foreach (AnimatingIcon Icon in IconsNonPinned)
						{
							if (!Icons.Contains(Icon)) continue;
							Icons.Remove(Icon);
							IconsToFadeOut.Add(Icon);
							Dirty = true;
						}

						// ensure the pinned link is there
						if (Icons.Count == 0 && Item.PinnedLinkPath != "")
						{
							AddIcon(Item.PinnedLinkPath);
							Dirty = true;
							if (IconsDrawing.Count == 1) Icons[0].SetOpacity(255, true);
						}
						// Highlight changes alone mark the picture dirty, since they change
						// per-icon opacity in TransitionIconToSpot. The comparison ignores order
						// and case.
						if (!Utils.ListsEqualAnyOrderCaseInsensitive(NewLinksOpenCopy, IconsDrawingHilighted)) { IconsDrawingHilighted = NewLinksOpenCopy; Dirty = true; }

						// live ordering : ensure the icons are in the same order as the chosen links
						if (Settings.StyleRunning == 3)
						{
							if (Icons.Count > 1)
							{
								// make a list of the icons in the same order as the chosen links
								List<AnimatingIcon> NewIcons = new List<AnimatingIcon>();
								// Reordering is only attempted when the counts match, so no icon
								// can be dropped from Icons. A mismatch is only logged.
								if (Icons.Count == NewLinksBinned.Count)
								{
									for (int i = 0; i < NewLinksBinned.Count; i++)
									{
										AnimatingIcon IconToMatchOpenLinksEntry = FindIconInList(Icons, NewLinksBinned[i]);
										if (IconToMatchOpenLinksEntry == null) TraceLog.WriteLine("ASSERT FAILURE - Icon not found in list " + Item.Title + " / " + NewLinksBinned[i]);
										else NewIcons.Add(IconToMatchOpenLinksEntry);
									}
									if (!Utils.ListsEqual<AnimatingIcon>(Icons, NewIcons))
									{
										Dirty = true;
										Icons = NewIcons;
									}
								}
								else TraceLog.WriteLine("ASSERT FAILURE - Icons.Count != OpenLinks.Count for " + Item.Title);
							}
						}

					}

					// Ensure that there is at least one icon
					if (Icons.Count == 0 && Item.PinnedLinkPath != "")
					{
						// It snaps to full opacity only when it is the sole icon being drawn. If
						// others are still fading out, it fades in alongside them.
						AddIcon(Item.PinnedLinkPath);
						Dirty = true;
						if (IconsDrawing.Count == 1) Icons[0].SetOpacity(255, true);
					}

					// make sure that the icon sizes are up-to-date
					int NewRunningCount = 0;
					if (Enabled) NewRunningCount = Item.OpenLinks.Count;
					if (LastRunningAppCount != NewRunningCount)
					{
						Dirty = true;
						LastRunningAppCount = NewRunningCount;
					}
					if (IconSizeLast != TaskbarDock.ShellIntegrationInterface.TaskbarListIcons.IconSize)
					{
						IconSizeLast = TaskbarDock.ShellIntegrationInterface.TaskbarListIcons.IconSize;
						Dirty = true;
					}

					// Skipping here means neither fades nor transitions are started, and no bitmap
					// is rebuilt.
					if (!Dirty) return; // nothing to do!

					// setup old ones to fade out and dispose
					foreach (AnimatingIcon Icon in IconsToFadeOut) Icon.FadeOutAndDispose();

					// transition the icons to their spots
					for (int i = 0; i < Icons.Count; i++) TransitionIconToSpot(Icons[i], i, Icons.Count);

				}
				finally
				{
					if (Locked) Monitor.Exit(this);
				}

				// create the new bitmap
				UpdateIconImage();
			}

			private void TransitionIconToSpot(AnimatingIcon Icon, int SpotIndex, int IconCount)
			{
				if (Icon == null || IconCount == 0) return;

				int IconSize = TaskbarDock.ShellIntegrationInterface.TaskbarListIcons.IconSize;
				int Half = IconSize / 2;
				int IconMax = IconSize + IconPadding;

				// At 24 px or smaller the quadrants would be too small. Only the first icon is
				// shown, at full size, offset by 1 px.
				if (IconSize <= 24)
				{
					// just show the favorite icon in this special case
					Icon.SetBounds(1, 1, IconSize, IconSize);
					if (SpotIndex == 0) Icon.SetOpacity(255);
					else Icon.SetOpacity(0);
				}
				else
				{
					// Multiple different icon styles
					bool IconCountIsOne = IconCount <= 1;
					// In style 2 a lone icon still goes into the top-left quadrant while apps run,
					// leaving the backplate visible around it.
					if (Settings.StyleRunning == 2 && LastRunningAppCount > 0) IconCountIsOne = false;
					if (IconCountIsOne)
					{
						// just display the base icon
						Icon.SetOpacity(255);
						// Full-size single icon, offset 1 px inside the padded bitmap. For
						// example, at size 32 the bitmap is 34 and the icon covers 1 to 32.
						Icon.SetBounds(1, 1, IconSize, IconSize);
					}
					else
					{
						// multiple icons, display the appropiate quadrant
						if (SpotIndex < 4)
						{
							// An empty highlight list means nothing is open, so every quadrant is
							// drawn fully opaque.
							if (this.IconsDrawingHilighted.Count == 0) Icon.SetOpacity(255);	// display everything (for ex: siderails mode)
							else
							{
								// Quadrants not currently open are drawn at the user's mini
								// transparency. Open ones are drawn at full opacity.
								if (!Utils.ListsContainsCaseInsensitive(this.IconsDrawingHilighted, Icon.Path)) Icon.SetOpacity(Settings.StyleTransparencyMinis);
								else Icon.SetOpacity(255);
							}
						}
						else Icon.SetOpacity(0);

						// For example, at IconSize 32, Half is 16. The spots are (0,0), (18,0),
						// (0,17) and (18,17), each 16x16 and inside the 34x34 bitmap.
						if (SpotIndex == 0) Icon.SetBounds(0, 0, Half, Half);
						else if (SpotIndex == 1) Icon.SetBounds(Half + SpaceBetweenIconsX, 0, Half, Half);
						else if (SpotIndex == 2) Icon.SetBounds(0, Half + SpaceBetweenIconsY, Half, Half);
						else if (SpotIndex == 3) Icon.SetBounds(Half + SpaceBetweenIconsX, Half + SpaceBetweenIconsY, Half, Half);
					}
				}
			}

			// the icon bitmap we use for a base
			private Bitmap BaseIcon;

			private void UpdateIconImage()
			{
				// Events such as OverlayIconChanged can fire before construction has finished.
				// Drawing waits until the lists are seeded.
				if (!FinishedInitalizing) return;
				bool Dirty = false;
				Bitmap NewBitmap = null;

				try
				{
					bool Locked = false;
					try
					{
						Monitor.Enter(this, ref Locked);
						if (IconsDrawing == null)
						{
							Item.Icon = null;
							return;
						}
						int IconSize = TaskbarDock.ShellIntegrationInterface.TaskbarListIcons.IconSize;
						// The small-icon layout shows only the item's own icon, so the composite
						// is cleared here.
						if (IconSize <= 24)
						{
							Item.Icon = null;
							return;
						}
						int Half = IconSize / 2;
						int IconMax = IconSize + IconPadding;

						// generate the new icon
						NewBitmap = new Bitmap(IconMax, IconMax, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
						if (NewBitmap == null) return;
						using (Graphics g = Graphics.FromImage(NewBitmap))
						{
							g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High;
							g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
							g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
							g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

							g.Clear(Color.FromArgb(0, 0, 0, 0));

							// the base icon backplate
							bool DrawBaseIcon = false;
							// Style 1 draws the backplate only behind two or more minis. Style 2
							// draws it behind any mini. Both do so only while apps run.
							if (Settings.StyleRunning == 1) DrawBaseIcon = IconsDrawing.Count > 1 && LastRunningAppCount > 0;
							else if (Settings.StyleRunning == 2) DrawBaseIcon = IconsDrawing.Count > 0 && LastRunningAppCount > 0;
							if (DrawBaseIcon)
							{
								// The backplate is offset 2 px at full icon size, under the minis,
								// at the user's backdrop transparency.
								g.DrawImage(BaseIcon, new Rectangle(2, 2, IconSize, IconSize), 0, 0, BaseIcon.Width, BaseIcon.Height, GraphicsUnit.Pixel, RenvaVex.Common.GraphicsUtils.GraphicsHelp.GetAlphaMatrix(Settings.StyleTransparencyBackdrop));
							}

							foreach (AnimatingIcon Icon in IconsDrawing) // blit all the icons
							{
								// draw the icon
								if (Icon == null) continue;
								// Read once into a local, because Image switches between the 16
								// and 32 px bitmap as CX animates.
								Bitmap IconImage = Icon.Image;
								if (IconImage == null) continue; // no don't draw
								int OpacityOfIcon = Icon.Opacity;

								// lock the image before we check it's properties
								lock (IconImage)
								{
									if (IconImage.Width <= 0) continue; // skip 0 width icons
									if (Icon.CX <= 0 || Icon.CY <= 0) continue; // skip empty icons
									if (OpacityOfIcon <= 0) continue; // nothing to draw
									g.DrawImage(IconImage, new Rectangle(Icon.X, Icon.Y, Icon.CX, Icon.CY), 0, 0, IconImage.Width, IconImage.Height, GraphicsUnit.Pixel, RenvaVex.Common.GraphicsUtils.GraphicsHelp.GetAlphaMatrix(OpacityOfIcon));
								}

								// draw the overlay too
								try
								{
									// The overlay badge covers the bottom-right quarter of each
									// mini and fades with it. Any failure to fetch or draw it
									// leaves the mini itself intact.
									Bitmap OverlayIconImage = Item.LocateOverlayIcon(Icon.Path);
									if (OverlayIconImage != null)
									{
										lock (OverlayIconImage)
										{
											g.DrawImage(OverlayIconImage, new Rectangle(Icon.X + (Icon.CX / 2), Icon.Y + (Icon.CY / 2), (Icon.CX / 2), (Icon.CY / 2)), 0, 0, OverlayIconImage.Width, OverlayIconImage.Height, GraphicsUnit.Pixel, RenvaVex.Common.GraphicsUtils.GraphicsHelp.GetAlphaMatrix(OpacityOfIcon));
										}
									}
								}
								catch { }

								Dirty = true;
							}
						}
					}
					finally
					{
						if (Locked) Monitor.Exit(this);
					}

					// make sure we draw something
					if (Dirty) Item.SetIconWithOffset(NewBitmap, new Point(0, 0));
					else Item.Icon = null;
				}
				finally
				{
					// make sure we release the bitmap
					if (NewBitmap != null) NewBitmap.Dispose();
					NewBitmap = null;
				}

			}

			/// <summary>
			/// A single icon that transitions between 2 positions / opactiy levels
			/// </summary>
			private class AnimatingIcon : IDisposable
			{
				private const int AnimationFrames = 20;
				private RenvaVex.Common.Skinning.AnimationElement Animation_X;
				private RenvaVex.Common.Skinning.AnimationElement Animation_Y;
				private RenvaVex.Common.Skinning.AnimationElement Animation_CX;
				private RenvaVex.Common.Skinning.AnimationElement Animation_CY;
				private RenvaVex.Common.Skinning.AnimationElement Animation_Opacity;
				private EventHandler DisposingDelegate;

				public string Path { get { return this._Path; } private set { this._Path = value; } } private string _Path = ""; // the path and file to load the icon from
				/// <summary>
				/// The 16 px image is used once the animated width is 16 or less and that image
				/// loaded. Otherwise the 32 px image is scaled.
				/// </summary>
				public Bitmap Image { get { if (this.CX <= 16 && this._Image16 != null) return this._Image16; return this._Image32; } } // the image we want to animate movement of
				private Bitmap _Image16 = null, _Image32 = null;

				private SuperIcon4 Parent = null; // parent group we need to access to lock
				private int _X = 0, _Y = 0, _CX = 0, _CY = 0, _Opacity = 0; // where we are today
				private bool BoundsInitalized = false, OpacityInitalized = false;

				public AnimatingIcon(SuperIcon4 Parent, string Path)
				{
					this.Path = Path;
					this.Parent = Parent;
					// Both sizes are loaded up front, so switching size during an animation never
					// touches the disk.
					this._Image16 = TaskbarDock.ShellUtils.ShellUtils.LoadIconOfFile(Path, IntPtr.Zero, 16);
					this._Image32 = TaskbarDock.ShellUtils.ShellUtils.LoadIconOfFile(Path, IntPtr.Zero, 32);
					SetupAnimations();
				}

				public int X { get { return this._X; } private set { this._X = value; } }
				public int Y { get { return this._Y; } private set { this._Y = value; } }
				public int CX { get { return this._CX; } private set { this._CX = value; } }
				public int CY { get { return this._CY; } private set { this._CY = value; } }
				public int Opacity { get { return this._Opacity; } private set { this._Opacity = value; } }
				private void SetupAnimations()
				{
					// All five values run on the parent's shared timer over 20 frames. Each tick
					// rounds the current value into the integer used for drawing.
					Animation_X = new RenvaVex.Common.Skinning.AnimationElement(this.Parent.Animator, 0, AnimationFrames);
					Animation_X.Tick += delegate(object sender, EventArgs e) { this.X = (int)Math.Round(Animation_X.Value); };

					Animation_Y = new RenvaVex.Common.Skinning.AnimationElement(this.Parent.Animator, 0, AnimationFrames);
					Animation_Y.Tick += delegate(object sender, EventArgs e) { this.Y = (int)Math.Round(Animation_Y.Value); };

					Animation_CX = new RenvaVex.Common.Skinning.AnimationElement(this.Parent.Animator, 0, AnimationFrames);
					Animation_CX.Tick += delegate(object sender, EventArgs e) { this.CX = (int)Math.Round(Animation_CX.Value); };

					Animation_CY = new RenvaVex.Common.Skinning.AnimationElement(this.Parent.Animator, 0, AnimationFrames);
					Animation_CY.Tick += delegate(object sender, EventArgs e) { this.CY = (int)Math.Round(Animation_CY.Value); };

					Animation_Opacity = new RenvaVex.Common.Skinning.AnimationElement(this.Parent.Animator, 0, AnimationFrames);
					Animation_Opacity.Tick += delegate(object sender, EventArgs e) { this.Opacity = (int)Math.Round(Animation_Opacity.Value); };
				}

				public void SetOpacity(int Opacity) { SetOpacity(Opacity, false); }
				public void SetOpacity(int Opacity, bool Reset) { 
					// Before construction has finished, or the first time this is called, the
					// opacity snaps straight to the value with no fade. Opacity changes made while
					// the constructor is still running therefore never show a partial frame.
					if (!OpacityInitalized || !this.Parent.FinishedInitalizing || Reset) { Animation_Opacity.Reset(Opacity); OpacityInitalized = true; }
					// When only the transparency setting changed, the value is applied at once.
					// The user sees the new transparency immediately instead of a 20-frame fade
					// for each icon.
					if (Parent.UpdatingSettings_TransparencyOnly) Animation_Opacity.Reset(Opacity); // don't animate
					else Animation_Opacity.TransitionTo(Opacity); // use animate
				}

				public void SetBounds(int x, int y, int cx, int cy)
				{
					// Until the parent has finished initializing, every bounds call snaps to its
					// target. The first composite then shows icons in their final spots rather
					// than sliding in from 0,0.
					if (!BoundsInitalized || !this.Parent.FinishedInitalizing)
					{
						Animation_X.Reset(x);
						Animation_Y.Reset(y);
						Animation_CX.Reset(cx);
						Animation_CY.Reset(cy);
						BoundsInitalized = true;
					}
					Animation_X.TransitionTo(x);
					Animation_Y.TransitionTo(y);
					Animation_CX.TransitionTo(cx);
					Animation_CY.TransitionTo(cy);
				}
				public event EventHandler Disposed
				{
					add { EventHandler InitialValue, CurrentValue = this.DisposingDelegate; do { InitialValue = CurrentValue; CurrentValue = Interlocked.CompareExchange(ref this.DisposingDelegate, InitialValue + value, InitialValue); } while (!object.ReferenceEquals(CurrentValue, InitialValue)); }
					remove { EventHandler InitialValue, CurrentValue = this.DisposingDelegate; do { InitialValue = CurrentValue; CurrentValue = Interlocked.CompareExchange(ref this.DisposingDelegate, InitialValue - value, InitialValue); } while (!object.ReferenceEquals(CurrentValue, InitialValue)); }
				}
				public void FadeOutAndDispose()
				{
					// Dispose runs when the fade reaches 0. That raises Disposed, which removes
					// the icon from the parent's IconsDrawing under the parent lock.
					Animation_Opacity.Finished += delegate(Object sender, EventArgs e) { Dispose(); };
					Animation_Opacity.TransitionTo(0);
				}
				public void Dispose()
				{
					// Handlers run before the images are released, so the parent stops drawing
					// this icon before its bitmaps are disposed.
					if (this.DisposingDelegate != null) this.DisposingDelegate(this, new EventArgs());
					this.DisposingDelegate = null;
					Animation_X.Dispose();
					Animation_Y.Dispose();
					Animation_CX.Dispose();
					Animation_CY.Dispose();
					Animation_Opacity.Dispose();
					if (_Image16 != null) _Image16.Dispose();
					if (_Image32 != null) _Image32.Dispose();
					_Image16 = null; _Image32 = null;
					Parent = null;
				}

				public override string ToString() { return Path; }
			}

			#endregion
		}

		#endregion
		
		#region Startup Logic

		public static void Start()
		{
			// A one-shot Windows Forms timer delays the real start by 200 ms on the UI thread. It
			// stops itself before starting, so it runs only once.
			System.Windows.Forms.Timer DelayedStart = new System.Windows.Forms.Timer();
			DelayedStart.Interval = 200; // milliseconds
			DelayedStart.Tick += delegate
			{
				DelayedStart.Stop();
				Service.StartReal();
			};
			DelayedStart.Start();
		}

		public static void Stop()
		{
		}

		/// <summary>
		/// The handler is subscribed before the existing items are enumerated, so an item added in
		/// between is not missed, though it may be seen twice.
		/// </summary>
		public static void StartReal()
		{
			TaskbarDock.ShellIntegrationInterface.TaskbarList.ItemAdded += TaskbarList_ItemAdded;
			List<TaskbarDock.ShellIntegrationInterface.TaskbarItem> Items = TaskbarDock.ShellIntegrationInterface.TaskbarList.Items;
			foreach (TaskbarDock.ShellIntegrationInterface.TaskbarItem Item in Items) TaskbarList_ItemAdded(Item); // create an initial set
		}

		private static void TaskbarList_ItemAdded(TaskbarDock.ShellIntegrationInterface.TaskbarItem Item)
		{
			if (Item.IsSpacer) return;
			// SuperIcon4 instances must be created on the UI thread. Calls from other threads are
			// re-posted there.
			if (TaskbarDock.ShellIntegrationInterface.InvokeRequired)
			{
				MethodInvoker TaskbarList_ItemAdded_INVOKE = null; TaskbarList_ItemAdded_INVOKE = delegate { TaskbarList_ItemAdded(Item); };
				TaskbarDock.ShellIntegrationInterface.BeginInvokeUI(TaskbarList_ItemAdded_INVOKE);
			}
			else new SuperIcon4(Item); // enable the new magic
		}

		#endregion
	}
}
