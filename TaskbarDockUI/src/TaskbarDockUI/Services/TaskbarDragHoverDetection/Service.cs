using System;
using System.Collections.Generic;
using System.Linq;
using TaskbarDock;

using System.Windows.Forms;

using static TaskbarDock.ShellIntegrationInterface;
using System.Drawing;

using RenvaVex.Common;

namespace TaskbarDockUI.Services.TaskbarDragHoverDetection {
	/// <summary>
	/// Tracks which taskbar button a dragged button hovers over and marks it as drag-hovered after
	/// a 200 ms delay, using shared static state for the single drag in progress.
	/// </summary>
	public class Service {
		public static void Start() {
			InitalizeItemMovementDetection();
		}
		public static void Stop() {

		}


		// Stores the original mouse position at the beginning of a drag
		private static Point MousePosition_AtStartOfDrag = new Point();
		// Stores the original item position at the beginning of a drag
		private static Rectangle DragItemExactBounds_AtStartOfDrag = new Rectangle();

		// Stores the currently dragged item
		private static TaskbarItem DraggingItem = null;

		// Stores the item we want to pop up as hovered
		private static TaskbarItem HoveringItem = null;
		/// <summary>
		/// On a double-height taskbar this is the candidate last seen and the tick it was first
		/// seen, so a brief move to the other row does not switch the hover at once.
		/// </summary>
		private static TaskbarItem HoveringItem_OnDelayForDoubleHeightTaskbar = null;
		private static ulong HoveringItem_OnDelayForDoubleHeightTaskbar_Time = 0;


		// Sensitivity settings

		// Thresholds as a fraction of the dragged item size
		private const double EnterTheshold = 0.05;
		/// <summary>
		/// Enter, exit and quick-exit share one value, so a hover is entered and left at the same
		/// fraction and gives no hysteresis.
		/// </summary>
		private const double ExitTheshold = 0.05;
		private const double QuickexitTheshold = 0.05;

		/// <summary>
		/// Nothing in this class reads this value.
		/// </summary>
		private const int ExpectedItemSize = 60;

		// Threshold where we enter the hover behaviour in pixels
		private const int EnterThesholdPixels = 3;
		// Threshold where we leave the hover behaviour
		private const int ExitThesholdPixels = 3;
		// Threshold where we leave the hover behaviour. Pixels when device can't detect exact positions, so it uses more fuzzy mouse positions
		private const int QuickexitThesholdPixels = 3;

		// Stores the last position of the mouse whilst within the taskbar bounds
		private static Point MousePosition_LastWithinTaskbar = new Point();


		/// <summary>
		/// Nothing in this class reads this value.
		/// </summary>
		private const bool DetermineHoverItemByMouseoverInNonAlwaysGroupMode = false;


		/// <summary>
		/// True when the whole taskbar is more than 1.8 times the height of the first visible
		/// button, for example a 80 px taskbar over 40 px buttons gives 2.0. Buttons under 10 px,
		/// often separators or hidden items, are skipped.
		/// </summary>
		private static bool IsTaskbarDoubleHeight
		{
			get {
				if (TaskbarDock.ShellIntegrationInterface.Taskbar.Orientation == System.Windows.Forms.Orientation.Horizontal) {
					double WholeTaskbarHeight = TaskbarDock.ShellIntegrationInterface.Taskbar.Bounds.Height;
					double ChildHeight = 0;
					foreach (TaskbarDock.ShellIntegrationInterface.TaskbarItem Item in TaskbarDock.ShellIntegrationInterface.TaskbarList.Items) {
						if (Item.IsScrolledOffScreen) continue;
						if (Item.Bounds.Width < 10 || Item.Bounds.Height < 10) continue;
						ChildHeight = Item.Bounds.Height;
						break;
					}

					double Ratio = 1;
					if (WholeTaskbarHeight > 0 && ChildHeight > 0)
						Ratio = WholeTaskbarHeight / ChildHeight;
					// With no usable button the ratio stays 1, so a taskbar with no visible items
					// counts as single height.
					if (Ratio > 1.8)
						return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Same test as IsTaskbarDoubleHeight but against the button list bounds rather than the
		/// whole taskbar, so a list that scrolls through several rows is caught even when the
		/// taskbar itself is one row high.
		/// </summary>
		private static bool IsTaskbarDoubleHeightOrScrollingEnabled
		{
			get {
				if (TaskbarDock.ShellIntegrationInterface.Taskbar.Orientation == System.Windows.Forms.Orientation.Horizontal) {
					double WholeTaskbarHeight = TaskbarDock.ShellIntegrationInterface.TaskbarList.Bounds.Height;
					double ChildHeight = 0;
					foreach (TaskbarDock.ShellIntegrationInterface.TaskbarItem Item in TaskbarDock.ShellIntegrationInterface.TaskbarList.Items) {
						if (Item.IsScrolledOffScreen) continue;
						if (Item.Bounds.Width < 10 || Item.Bounds.Height < 10) continue;
						ChildHeight = Item.Bounds.Height;
						break;
					}

					double Ratio = 1;
					if (WholeTaskbarHeight > 0 && ChildHeight > 0)
						Ratio = WholeTaskbarHeight / ChildHeight;
					if (Ratio > 1.8)
						return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Any taskbar mode other than a single row, or a multi-row or scrolling list, switches
		/// hover detection to the mouse-position based mode.
		/// </summary>
		private static bool UseBackupDetectionMode
		{
			get { 
				if (TaskbarDock.ShellIntegrationInterface.Taskbar.TaskbarMode != TaskbarDock.ShellIntegrationInterface.Taskbar.TaskbarModeType.SingleRow) return true;
				if (IsTaskbarDoubleHeightOrScrollingEnabled) return true;

				return false;
			}
		}

		private static void InitalizeItemMovementDetection() {
			// Ticks as fast as the message loop allows. In backup mode it keeps polling for the
			// whole drag, because moving the mouse alone need not raise a bounds change.
			UpdateHoveringOnDelayTimer = new Timer() {
				Interval = 1
			};
			UpdateHoveringOnDelayTimer.Tick += delegate(object sender, EventArgs e) {
				if (!UseBackupDetectionMode) UpdateHoveringOnDelayTimer.Enabled = false;
				if (DraggingItem == null) UpdateHoveringOnDelayTimer.Enabled = false;
				UpdateHoveringDetection();
			};
			// Pop it up when the item is ready
			DelayPopupHoverItemTimer = new Timer() {
				Interval = 200
			};
			// One-shot: it disables itself so each hover is marked once per restart, and it checks
			// the item again because the hover may have moved on during the 200 ms.
			DelayPopupHoverItemTimer.Tick += delegate(object sender, EventArgs e) {
				DelayPopupHoverItemTimer.Enabled = false;
				if (HoveringItem != null && !HoveringItem.IsDraggingHovered)
					HoveringItem.IsDraggingHovered = true;
			};

			// Only items added after Start are hooked, so items already in the list before then
			// raise no drag or bounds events here.
			TaskbarList.ItemAdded += new ItemChangedHandler(TaskbarList_ItemAdded);
		}

		

		private static void TaskbarList_ItemAdded(TaskbarItem Item) {
			Item.IsDraggingChanged += new ItemChangedHandler(Item_IsDraggingChanged);
			Item.ExactBoundsChanged += new ItemChangedHandler(Item_ExactBoundsChanged);
			Item.Removed += new ItemChangedHandler(Item_Removed);
		}

		/// <summary>
		/// Clears stale references so a removed button is never marked or compared against later,
		/// and queues a detection pass, which unmarks a button that a removed dragged one hovered.
		/// </summary>
		private static void Item_Removed(TaskbarItem Item) {
			if (DraggingItem == Item) DraggingItem = null;
			if (HoveringItem == Item) HoveringItem = null;
			UpdateHoveringDetectionDelayed();
		}

		/// <summary>
		/// The mouse position and button bounds at drag start are the baseline that backup mode
		/// offsets with mouse movement.
		/// </summary>
		private static void Item_IsDraggingChanged(TaskbarItem Item) {
			if (Item.IsDragging) {
				// Store the original mouse and item positions
				MousePosition_AtStartOfDrag = Control.MousePosition;
				DragItemExactBounds_AtStartOfDrag = Item.ExactBounds;
				DraggingItem = Item;
			} else {
				// Remove the reference to the dragging item
				if (DraggingItem == Item) DraggingItem = null;
			}
			UpdateHoveringDetectionDelayed();
		}

		/// <summary>
		/// Bounds changes of any button are ignored unless a drag is in progress.
		/// </summary>
		private static void Item_ExactBoundsChanged(TaskbarItem Item) {
			if (DraggingItem != null)
				UpdateHoveringDetectionDelayed();
		}

		// UpdateHoveringDetectionDelayed & UpdateHoveringDetection
		// If the fade out animation is not complete and we try to start another animation,
		// the rapid animation swapping will result in a lot of CPU usage due to constantly updating the taskbar layout
		// As a result of this, we use a delayed layout update in these deep cases, instead of doing instantaniously
		// The drawback of this is slightly slower detection
		private static Timer UpdateHoveringOnDelayTimer;

		private static Timer DelayPopupHoverItemTimer;

		/// <summary>
		/// Enabling an already running timer does not reset it, so bursts of events fold into one
		/// detection pass on the next tick.
		/// </summary>
		private static void UpdateHoveringDetectionDelayed() {
			UpdateHoveringOnDelayTimer.Enabled = true;
		}

		private static void UpdateHoveringDetection() {
			TaskbarItem NewHoveringItem = DetermineHoveringItem();

			// On a double-height taskbar a change to a button in a different row is held for up to
			// 350 ms before it takes effect.
			if (IsTaskbarDoubleHeight) {
				if (HoveringItem_OnDelayForDoubleHeightTaskbar != NewHoveringItem) {
					HoveringItem_OnDelayForDoubleHeightTaskbar = NewHoveringItem;
					HoveringItem_OnDelayForDoubleHeightTaskbar_Time = RenvaVex.Common.Win32.GetTickCount64();
				}

				// GetTickCount64 is in milliseconds and does not wrap in practice, so the
				// subtraction cannot go negative.
				ulong Delta = RenvaVex.Common.Win32.GetTickCount64() - HoveringItem_OnDelayForDoubleHeightTaskbar_Time;
				if (NewHoveringItem != null)
					if (HoveringItem != null)
						if (Delta <= 350) 
							if (NewHoveringItem.Bounds.Top != HoveringItem.Bounds.Top) {
								NewHoveringItem = HoveringItem;
								// Keep the current until the timer expires
							}

				// While the cursor is outside the taskbar the current hover is kept instead of
				// jumping to whatever matches the last in-taskbar position.
				if (NewHoveringItem != null)
					if (HoveringItem != null)
						if (!Rectangle.Inflate(TaskbarDock.ShellIntegrationInterface.Taskbar.Bounds, 0, 0).Contains(Control.MousePosition)) 
							NewHoveringItem = HoveringItem;
			}

			// Skip if this item is already selected
			if (HoveringItem == NewHoveringItem) return;

			// The old item is unmarked at once, while the new one waits for the popup timer, so at
			// most one item is marked at a time.
			TaskbarItem PreviousHoveringItem = HoveringItem;

			// Update the current hovering item
			HoveringItem = NewHoveringItem;

			// Stop the previous item hovering
			if (PreviousHoveringItem != null) PreviousHoveringItem.IsDraggingHovered = false;

			// Queue the new item if valid to be hovered
			if (HoveringItem != null) {
				// Restart the popup timer for the new item
				DelayPopupHoverItemTimer.Enabled = false;
				// Disabling and then enabling the timer restarts the 200 ms count for the new
				// item.
				DelayPopupHoverItemTimer.Enabled = true;
			}
		}

		// Calculates which taskbar item we're hovering over
		private static TaskbarItem DetermineHoveringItem() {
			// Check we can even post hover events
			if (Win32.GlobalFindAtom("TaskbarDock::Disabled") != 0) return null;


			// An empty rectangle means no layout is known yet, so overlap cannot be measured.
			if (DraggingItem == null) return null;
			if (DraggingItem.ExactBounds.IsEmpty) return null;

			Rectangle DragItemExactBounds = DraggingItem.ExactBounds;

			Point MousePosition = Control.MousePosition;
			// Outside the taskbar the last position inside it is used, so dragging off the edge
			// keeps the last hover rather than dropping it.
			if (Rectangle.Inflate(TaskbarDock.ShellIntegrationInterface.Taskbar.Bounds, 0, 0).Contains(MousePosition))
				MousePosition_LastWithinTaskbar = MousePosition;
			else
				MousePosition = MousePosition_LastWithinTaskbar;


			// Backup mode first picks the button directly under the cursor. If there is none and
			// the list scrolls or has several rows, it reports no hover.
			if (UseBackupDetectionMode) {
				// Backup IF: If we're not hovering over any taskbar items, we cancel the process altogether
				TaskbarItem TaskbarItemUnderCursor = null;
				foreach (TaskbarItem TaskbarItem in TaskbarDock.ShellIntegrationInterface.TaskbarList.Items) {
					if (TaskbarItem == DraggingItem || TaskbarItem.IsDragging) continue;

					if (TaskbarItem.Title == TaskbarDock.ShellIntegrationInterface.Taskbar.RecycleBinLocalizedName) continue;
					// The English title is checked as well as the localized one, so either form of
					// the recycle bin item is never a hover target.
					if (TaskbarItem.Title == "Recycle Bin") continue;
					if (TaskbarItem.IsScrolledOffScreen) continue;
					
					if (!TaskbarItem.AbsoluteBounds.Contains(MousePosition)) continue;
					
					TaskbarItemUnderCursor = TaskbarItem;
					break;
				}
				if (TaskbarItemUnderCursor != null) return TaskbarItemUnderCursor;
				
				if (IsTaskbarDoubleHeightOrScrollingEnabled) return null;

				// MAIN CODE
				DragItemExactBounds = DragItemExactBounds_AtStartOfDrag;
				if (TaskbarDock.ShellIntegrationInterface.Taskbar.Orientation == Orientation.Horizontal) {
					DragItemExactBounds.Offset(MousePosition.X - MousePosition_AtStartOfDrag.X, 0);
				} else {
					DragItemExactBounds.Offset(0, MousePosition.Y - MousePosition_AtStartOfDrag.Y);
				}
			}


			int HoveringItem_OverlapPixels = 0;
			TaskbarItem HoveringItem = null;

			// Determine the hovering item, based on the amount of overlap with the dragged item
			foreach (TaskbarItem TaskbarItem in TaskbarDock.ShellIntegrationInterface.TaskbarList.Items) {

				// Ignore invalid regions
				if (TaskbarItem == DraggingItem || TaskbarItem.IsDragging) continue;

				if (TaskbarItem.Title == TaskbarDock.ShellIntegrationInterface.Taskbar.RecycleBinLocalizedName) continue;
				if (TaskbarItem.Title == "Recycle Bin") continue;
				if (TaskbarItem.IsScrolledOffScreen) continue;

				// Mouse over approximation
				int OverlapSize = 0;
				if (TaskbarDock.ShellIntegrationInterface.Taskbar.Orientation == System.Windows.Forms.Orientation.Horizontal) {
					int OverlapSizeLeft = (DragItemExactBounds.Right - TaskbarItem.ExactBounds.Left);
					int OverlapSizeRight = (TaskbarItem.ExactBounds.Right - DragItemExactBounds.Left);

					// Overlap is the smaller of the two edge distances, clamped at zero. For
					// example, a 60 px dragged button at x 100 to 160 against a target at x 140 to
					// 200 gives min(20, 100) = 20 px.
					OverlapSize = Math.Max(0, Math.Min(OverlapSizeLeft, OverlapSizeRight));
				} else {
					int OverlapSizeTop = (DragItemExactBounds.Bottom - TaskbarItem.ExactBounds.Top);
					int OverlapSizeBottom = (TaskbarItem.ExactBounds.Bottom - DragItemExactBounds.Top);

					OverlapSize = Math.Max(0, Math.Min(OverlapSizeTop, OverlapSizeBottom));
				}

				// Ignore items we're not overlapping least by
				if (OverlapSize <= HoveringItem_OverlapPixels) continue;

				HoveringItem_OverlapPixels = OverlapSize;
				HoveringItem = TaskbarItem;
			}

			// Ignore if not overlapping any items
			if (HoveringItem == null) return null;

			int RequiredOverlapPixels = DragItemExactBounds.Width;
			if (TaskbarDock.ShellIntegrationInterface.Taskbar.Orientation == System.Windows.Forms.Orientation.Vertical) RequiredOverlapPixels = DragItemExactBounds.Height;

			// The overlap as a fraction of the dragged button's length along the taskbar, for
			// example 20 px out of 60 is 0.33.
			double HoveringItem_PercentageDouble = (double)HoveringItem_OverlapPixels / (double)RequiredOverlapPixels;

			double Threshold = EnterTheshold;
			int ThresholdPixels = EnterThesholdPixels;

			// The exit thresholds apply only when the winner is already the current hover: exit if
			// it is marked, quick exit if it is still waiting on the popup timer.
			if (Service.HoveringItem != null)
				if (Service.HoveringItem == HoveringItem)
					if (HoveringItem.IsDraggingHovered) {
						Threshold = ExitTheshold;
						ThresholdPixels = ExitThesholdPixels;
					} else {
						Threshold = QuickexitTheshold;
						ThresholdPixels = QuickexitThesholdPixels;
					}


			// Ignore if the overlap is invalid
			// Either overlapping items by pixels
			if (UseBackupDetectionMode) {
				if (HoveringItem_OverlapPixels < ThresholdPixels) return null;
			}
			// or overlapping item by a certain percentage
			else {
				if (HoveringItem_PercentageDouble < Threshold) return null;
			}

			return HoveringItem;
		}
	}
}
