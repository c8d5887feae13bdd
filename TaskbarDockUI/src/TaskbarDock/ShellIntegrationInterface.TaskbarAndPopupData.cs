
/*
 * Exposes taskbar state, z-order helpers and taskbar notifications as static members, plus a few
 * popup and settings fields. The taskbar properties read straight through to the shared
 * ShellIntegration.Data store on each access. The static constructor subscribes to the
 * Notifications events once, on first use of Taskbar. Its handlers compare new state with the
 * stored last values, update those values and raise the public events. Edge changes also republish
 * the edge to the API layer and close every open flyout before EdgeChanged fires. Taskbar mode is
 * re-read from the registry whenever the taskbar list contents change.
 */
using RenvaVex.Common;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Win32;

using TaskbarDock;
using TaskbarDock.ShellIntegration;




namespace TaskbarDock
{
  public static partial class ShellIntegrationInterface
  {

    //
    // Taskbar
    //
    #region Taskbar
    public static partial class Taskbar
    {
      #region Taskbar Data Event Handling
      /// <summary>
      /// Every parameterless event here is raised from handlers wired in the static constructor, so
      /// any first access to a Taskbar member, including subscribing, runs that wiring first.
      /// </summary>
      public static event MethodInvoker BoundsChanged;
      public static event MethodInvoker EdgeChanged;
      public static event MethodInvoker DraggingChanged;
      public static event MethodInvoker ExternalDraggingChanged;
      public static event MethodInvoker MouseoverChanged;
      public static event MethodInvoker HoveringChanged;
      public static event MethodInvoker PressedChanged;

      public static event MethodInvoker TaskbarModeChanged;


      //
      // Hotkey events

      public delegate void HotkeyChordLaunchedEventEventHandler(string TaskbarIconTitle,int BinIconIndex);
      /// <summary>
      /// Raised with the title of the taskbar item at the hotkey index and the bin icon number,
      /// each range-checked to 0..9 before raising.
      /// </summary>
      public static event HotkeyChordLaunchedEventEventHandler HotkeyChordLaunched;

      public delegate void HotkeyShowBinEventHandler(string TaskbarIconTitle);
      /// <summary>
      /// Raised with the title of the taskbar item picked by a hotkey index from 0 to 9.
      /// </summary>
      public static event HotkeyShowBinEventHandler HotkeyShowBin;

      //
      // Misc

      public delegate void StatNotifyEventHandler(int EventType, int EventSubType);
      /// <summary>
      /// Passes the raw wParam and lParam of a stat notification on as two ints, with no range
      /// check.
      /// </summary>
      public static event StatNotifyEventHandler StatNotifyEvent;

      public delegate void OverlayIconChangedEventHandler(IntPtr hwndOverlayIconChanged);
      /// <summary>
      /// Forwards the notification's wParam as the window handle and drops lParam.
      /// </summary>
      public static event OverlayIconChangedEventHandler OverlayIconChanged;
      #endregion


      #region TaskbarData
      /// <summary>
      /// These properties hold no copy of their own; each get reads the current value from
      /// ShellIntegration.Data.
      /// </summary>
      public static Rectangle Bounds { get { return TaskbarDock.ShellIntegration.Data.TaskbarBounds; } }
      public static bool Mouseover { get { return TaskbarDock.ShellIntegration.Data.TaskbarMouseover; } }
      public static bool Hovering { get { return TaskbarDock.ShellIntegration.Data.TaskbarHovered; } }
      public static bool Dragging { get { return TaskbarDock.ShellIntegration.Data.TaskbarDragging; } }
      public static bool ExternalDragging { get { return TaskbarDock.ShellIntegration.Data.TaskbarDraggingExternal; } }
      public static MouseButtons Pressed { get { return TaskbarDock.ShellIntegration.Data.TaskbarPressed; } }

      public static DockStyle Edge { get { return TaskbarDock.ShellIntegration.Data.TaskbarEdge; } }
      /// <summary>
      /// Maps the docked edge to the opposite direction so flyouts open away from the screen edge,
      /// e.g. Top gives Down; Fill or None fall back to Up.
      /// </summary>
      public static TaskbarDockUI.Controls.Direction FlyoutDirection
      {
        get
        {
          if (Edge == DockStyle.Top) return TaskbarDockUI.Controls.Direction.Down;
          if (Edge == DockStyle.Bottom) return TaskbarDockUI.Controls.Direction.Up;
          if (Edge == DockStyle.Left) return TaskbarDockUI.Controls.Direction.Right;
          if (Edge == DockStyle.Right) return TaskbarDockUI.Controls.Direction.Left;
          return TaskbarDockUI.Controls.Direction.Up;
        }
      }
      public static Orientation Orientation { get { return TaskbarDock.ShellIntegration.Data.TaskbarOrientation; } }

      /// <summary>
      /// Normal, SingleRow and OneLevelWithProgress share value 0 with CombineAlways, so they
      /// compare equal to it; only DontCombine is 1.
      /// </summary>
      public enum TaskbarModeType
      {
        CombineAlways = 0, DontCombine = 1,
        Normal = CombineAlways, SingleRow = CombineAlways, OneLevelWithProgress = CombineAlways
      }

      /// <summary>
      /// Returns the mode cached by UpdateTaskbarMode rather than reading the registry on each
      /// access.
      /// </summary>
      public static TaskbarModeType TaskbarMode { get { return TaskbarModeLast; } }

      /// <summary>
      /// Scans TaskbarList.Items in order and returns the title of the first item being dragged, or
      /// an empty string when none is.
      /// </summary>
      public static string DraggingItem
      {
        get
        {
          foreach (TaskbarItem ti in TaskbarList.Items)
          {
            if (!ti.IsDragging) continue;

            return ti.Title;
          }
          return "";
        }
      }

      #endregion



      /// <summary>
      /// Return the default Recycle Bin name from shell32.dll (loaded from the shell's applicable local resources based on thread UI culture if an MUI resource dll is found, shell32.dll by default)
      /// </summary>
      public static string RecycleBinLocalizedName
      {
        get
        {
          // An empty cached string means not loaded yet, so the resource is read once and reused
          // afterwards.
          if (_RecycleBinLocalizedName != "") return _RecycleBinLocalizedName;

          _RecycleBinLocalizedName = Win32.LoadString("shell32.dll", 8964u);

          // ill formed string, fall back to the default name
          if ((_RecycleBinLocalizedName == null) || (_RecycleBinLocalizedName.Trim() == "")) _RecycleBinLocalizedName = "Recycle Bin";
        
          return _RecycleBinLocalizedName;
        }
      }
      /// <summary>
      /// Raises the tray window in z-order, then lowers the foreground lock timeout to zero around
      /// SetForegroundWindow. The old value is read first and written back afterwards, so the
      /// system setting is only changed for that one call.
      /// </summary>
      public static void Activate()
      {
        BringToForeground();


        const uint SPI_SETFOREGROUNDLOCKTIMEOUT = 0x2001;
        const uint SPI_GETFOREGROUNDLOCKTIMEOUT = 0x2000;

        uint OldValue = 0;

        //Retrieve old setting
        Win32.SystemParametersInfo(SPI_GETFOREGROUNDLOCKTIMEOUT, 0, ref OldValue, 0);

        //Activate the app
        Win32.SystemParametersInfo(SPI_SETFOREGROUNDLOCKTIMEOUT, 0, IntPtr.Zero, 0);
        Win32.SetForegroundWindow(Win32.FindWindow("Shell_TrayWnd", ""));

        //Revert to previous setting
        Win32.SystemParametersInfo(SPI_SETFOREGROUNDLOCKTIMEOUT, 0, new IntPtr(OldValue), 0);
      }

      /// <summary>
      /// A handle is cached only once it is non-zero; while the window property is missing, each
      /// access repeats FindWindow and GetProp.
      /// </summary>
      public static IntPtr PlusIconHandle
      {
        get
        {
          if (_PlusIconHandle != IntPtr.Zero) return _PlusIconHandle;

          _PlusIconHandle = Win32.GetProp(Win32.FindWindow("Shell_TrayWnd", ""), "TaskbarDock::PlusIcon::hwnd");

          return _PlusIconHandle;
        }
      }

      /// <summary>
      /// Does nothing for a zero or hidden window; otherwise moves it to the top of the z-order
      /// without activating, moving or resizing it.
      /// </summary>
      public static void BringToForegroundIfVisible(IntPtr hwnd)
      {
        if (hwnd == IntPtr.Zero) return;

        if (!Win32.IsWindowVisible(hwnd)) return;

        Win32.SetWindowPos(hwnd, Win32.HWND_TOP, 0, 0, 0, 0, Win32.SWP_NOSIZE | Win32.SWP_NOMOVE | Win32.SWP_NOACTIVATE | Win32.SWP_NOOWNERZORDER);
      }

      /// <summary>
      /// With desktop composition on, the tray window goes to the top and any visible drag image
      /// window is raised above it. Without composition, the Start button is kept over the tray
      /// window. Where the plus icon exists, the order is plus icon, then Start, then tray window,
      /// since SetWindowPos places each window just below the handle it is given.
      /// </summary>
      public static void BringToForeground()
      {
        bool FakeAeroMode = false;
        if ((DWM.IsCompositionEnabled) || (FakeAeroMode))
        {
          // Keep taskbar above others (primarily, taskbar items mouseover highlights, faded widget, etc)
          Win32.SetWindowPos(Win32.FindWindow("Shell_TrayWnd", ""), Win32.HWND_TOP, 0, 0, 0, 0,
            Win32.SWP_NOSIZE | Win32.SWP_NOMOVE | Win32.SWP_NOACTIVATE | Win32.SWP_NOOWNERZORDER);

          BringToForegroundIfVisible(Win32.FindWindow_NoName("LayeredDragImage", IntPtr.Zero));
          BringToForegroundIfVisible(Win32.FindWindow_NoName("SysDragImage", IntPtr.Zero));
        }
        else // Aero not enabled
        {
          // Keep the start button above everything
          if (Win32.FindWindow("Button", "Start") != IntPtr.Zero)
          {
            // PlusIcon
            if (PlusIconHandle != IntPtr.Zero)
            {
              // Three calls chain the order: plus icon to the top, Start just under it, tray
              // window just under Start.
              Win32.SetWindowPos(PlusIconHandle, Win32.HWND_TOP, 0, 0, 0, 0,
                Win32.SWP_NOSIZE | Win32.SWP_NOMOVE | Win32.SWP_NOACTIVATE | Win32.SWP_NOOWNERZORDER);

              // Start button
              Win32.SetWindowPos(Win32.FindWindow("Button", "Start"), PlusIconHandle, 0, 0, 0, 0,
                Win32.SWP_NOSIZE | Win32.SWP_NOMOVE | Win32.SWP_NOACTIVATE | Win32.SWP_NOOWNERZORDER);

              // Taskbar
              Win32.SetWindowPos(Win32.FindWindow("Shell_TrayWnd", ""), Win32.FindWindow("Button", "Start"), 0, 0, 0, 0,
                Win32.SWP_NOSIZE | Win32.SWP_NOMOVE | Win32.SWP_NOACTIVATE | Win32.SWP_NOOWNERZORDER);
            }
            else
            {
              // Without a plus icon, Start goes to the top and the tray window is placed directly
              // under it.
              Win32.SetWindowPos(Win32.FindWindow("Button", "Start"), Win32.HWND_TOP, 0, 0, 0, 0,
                Win32.SWP_NOSIZE | Win32.SWP_NOMOVE | Win32.SWP_NOACTIVATE | Win32.SWP_NOOWNERZORDER);

              // Keep taskbar above start button (primarily for tool tips)
              Win32.SetWindowPos(Win32.FindWindow("Shell_TrayWnd", ""), Win32.FindWindow("Button", "Start"), 0, 0, 0, 0,
                Win32.SWP_NOSIZE | Win32.SWP_NOMOVE | Win32.SWP_NOACTIVATE | Win32.SWP_NOOWNERZORDER);
            }

          }
          else
          {
            // Keep taskbar above everything else -- i.e. when it is entirely hidden
            Win32.SetWindowPos(Win32.FindWindow("Shell_TrayWnd", ""), Win32.HWND_TOP, 0, 0, 0, 0,
                Win32.SWP_NOSIZE | Win32.SWP_NOMOVE | Win32.SWP_NOACTIVATE | Win32.SWP_NOOWNERZORDER);
          }

          // Drag Over
          if (Win32.FindWindow_NoName("LayeredDragImage", IntPtr.Zero) != IntPtr.Zero)
            Win32.SetWindowPos(Win32.FindWindow_NoName("LayeredDragImage", IntPtr.Zero), Win32.HWND_TOP, 0, 0, 0, 0, Win32.SWP_NOSIZE | Win32.SWP_NOMOVE | Win32.SWP_NOACTIVATE | Win32.SWP_NOOWNERZORDER);

          // Drag Over (Vista)
          if (Win32.FindWindow_NoName("SysDragImage", IntPtr.Zero) != IntPtr.Zero)
            Win32.SetWindowPos(Win32.FindWindow_NoName("SysDragImage", IntPtr.Zero), Win32.HWND_TOP, 0, 0, 0, 0, Win32.SWP_NOSIZE | Win32.SWP_NOMOVE | Win32.SWP_NOACTIVATE);

          // PlusIcon (final, after we've ensured it's hidden behind the start button, above everything else)
          if (PlusIconHandle != IntPtr.Zero)
            Win32.SetWindowPos(PlusIconHandle, Win32.HWND_TOP, 0, 0, 0, 0, Win32.SWP_NOSIZE | Win32.SWP_NOMOVE | Win32.SWP_NOACTIVATE | Win32.SWP_NOOWNERZORDER);

        }
      }

      /// <summary>
      /// Invalidates and erases the tray window and all of its children; if the tray window is not
      /// found, nothing happens.
      /// </summary>
      public static void Redraw()
      {
        IntPtr TaskbarHandle = Win32.FindWindow("Shell_TrayWnd", "");

        if (TaskbarHandle != IntPtr.Zero) Win32.RedrawWindow(TaskbarHandle, IntPtr.Zero, IntPtr.Zero, Win32.RDW_INVALIDATE | Win32.RDW_ERASE | Win32.RDW_ALLCHILDREN);
      }

      /// <summary>
      /// Passes the path to the interop layer and returns its success flag unchanged.
      /// </summary>
      public static bool PinToTaskbar(string LinkToUnpin)
      {
        return TaskbarDock.ShellIntegration.Data.Interop.PinToTaskbar(LinkToUnpin);
      }
      
      public static bool UnPinFromTaskbar(string LinkToUnpin)
      {
        return TaskbarDock.ShellIntegration.Data.Interop.UnPinFromTaskbar(LinkToUnpin);
      }

      /// <summary>
      /// Wiring failures are caught and shown in a message box, so any handlers subscribed before
      /// the throw stay attached and the rest are skipped.
      /// </summary>
      static Taskbar()
      {
        try
        {
          // Cached settings are cleared before SettingsChanged is raised, so subscribers read
          // fresh values.
          Notifications.SettingsChanged += delegate() { Settings.ClearCachedSettings(); if (SettingsChanged != null) SettingsChanged(); };
          Notifications.NotifyStatAction += Notifications_NotifyStatAction;

          Notifications.TaskbarBoundsChanged += delegate()
          {
            UpdateTaskbarEdge();
            if (BoundsChanged != null) BoundsChanged();
          };

          // Stores the new dragging states and raises each event only when its value differs from
          // the stored one.
          Notifications.TaskbarDraggingChanged += delegate()
          {
            // Handling drag events
            if (_Dragging != Dragging)
            {
              _Dragging = Dragging;
              if (DraggingChanged != null) DraggingChanged();
            }

            // Handling external drag events
            if (_ExternalDragging != ExternalDragging)
            {
              _ExternalDragging = ExternalDragging;
              if (ExternalDraggingChanged != null) ExternalDraggingChanged();
            }
          };

          Notifications.OverlayIconChanged += delegate(IntPtr wParam, IntPtr lParam) { if (OverlayIconChanged != null) OverlayIconChanged(wParam); };

          // Both values must lie in 0..9. For example, hotkey 3 with two taskbar items leaves the
          // title empty, so no event is raised; an item whose title is empty is also dropped.
          Notifications.HotkeyChordLaunched += delegate(IntPtr wParam, IntPtr lParam)
          {
            int hotkey = (int)wParam;
            int overlaynumber = (int)lParam; // "Bin Icon" Number (0 to 9)

            if (hotkey < 0) return;
            if (hotkey > 9) return;

            if (overlaynumber < 0) return;
            if (overlaynumber > 9) return;

            string IconTitleRetVal = "";
            List<TaskbarItem> TBL = TaskbarList.Items;
            if (hotkey < TBL.Count) IconTitleRetVal = TBL[hotkey].Title;

            if (IconTitleRetVal == "") return;

            if (HotkeyChordLaunched != null) HotkeyChordLaunched(IconTitleRetVal, overlaynumber);
          };

          // Applies the same index check and empty-title filter as the chord handler, with no bin
          // number.
          Notifications.HotkeyShowBin += delegate(IntPtr wParam, IntPtr lParam)
          {
            int hotkey = (int)wParam;

            if (hotkey < 0) return;
            if (hotkey > 9) return;

            string IconTitleRetVal = "";
            List<TaskbarItem> TBL = TaskbarList.Items;
            if (hotkey < TBL.Count) IconTitleRetVal = TBL[hotkey].Title;

            if (IconTitleRetVal == "") return;

            if (HotkeyShowBin != null) HotkeyShowBin(IconTitleRetVal);
          };

          // Raises DraggingChanged on every dragging notification, without comparing against the
          // stored state.
          Notifications.TaskbarDraggingChanged += delegate()
          {
            if (DraggingChanged != null) DraggingChanged();
          };

          // One mouseover notification raises both MouseoverChanged and HoveringChanged.
          Notifications.TaskbarMouseoverChanged += delegate()
          {
            if (MouseoverChanged != null) MouseoverChanged();
            if (HoveringChanged != null) HoveringChanged();
          };

          Notifications.TaskbarPressedChanged += delegate()
          {
            if (PressedChanged != null) PressedChanged();
          };

          // The registry value is read again whenever the taskbar list contents change.
          Notifications.TaskbarListContentsChanged += UpdateTaskbarMode;

         
          Notifications.TaskbarMouseMessageBlockingEnabled += delegate() { TaskbarDockUI.Controls.DragStaticMessageDisplay.ShowStaticMessageDisplay(); };

          // Update the taskbar edge
          EdgeLast = Edge;
          // EdgeLast is seeded first so that a later bounds change only reports a real edge
          // change, and the API layer gets the starting edge.
          TaskbarDock.API.TaskbarData.Edge = Edge;
          UpdateTaskbarMode();
        }
        catch (Exception ex)
        {
          MessageBox.Show("Error while starting up: " + ex.Message + "\n\n" + ex.StackTrace);
        }
      }

      /// <summary>
      /// Casts both notification parameters to int and raises StatNotifyEvent when it has
      /// subscribers.
      /// </summary>
      private static void Notifications_NotifyStatAction(IntPtr wParam, IntPtr lParam)
      {
        if (StatNotifyEvent != null) StatNotifyEvent((int)wParam, (int)lParam);
      }



      /// <summary>
      /// The stored edge and the API copy are updated before flyouts are closed and EdgeChanged is
      /// raised, so handlers see the new edge.
      /// </summary>
      static void UpdateTaskbarEdge()
      {
        //
        // If the edge has changed, we want to kill any current flyouts and raise events
        //

        if (EdgeLast == Edge) return;

        EdgeLast = Edge;
        TaskbarDock.API.TaskbarData.Edge = Edge;

        TaskbarDock.API.FlyoutServices.Wrappers.CloseAllFlyouts();

        if (EdgeChanged != null) EdgeChanged();
      }

      /// <summary>
      /// A non-zero TaskbarGlomLevel, e.g. 2, gives DontCombine; zero or any read failure gives
      /// CombineAlways. TaskbarModeChanged is raised only when the result differs from the cached
      /// mode.
      /// </summary>
      private static void UpdateTaskbarMode()
      {
        TaskbarModeType RetVal = TaskbarModeType.CombineAlways;
        try
        {
          if (RegistryUtils.LoadCU(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "TaskbarGlomLevel", 0) != 0) RetVal = TaskbarModeType.DontCombine;
        }
        catch { }

        if (RetVal != TaskbarModeLast)
        {
          TaskbarModeLast = RetVal;
          if (TaskbarModeChanged != null) TaskbarModeChanged();
        }
        
      }

    }
    #endregion

    //
    // PopupsAndSettings
    //
    #region PopupsAndSettings
    public static partial class PopupsAndSettings
    {
      #region PopupData
      #region Externally Raised Events
      /// <summary>
      /// Parameterless EventHandler events for popup item and popup item info changes.
      /// </summary>
      public static event EventHandler PopupItemChanged;
      public static event EventHandler PopupItemInfoChanged;

      /// <summary>
      /// Popup title, offset and opacity start empty, zero and fully transparent.
      /// </summary>
      static string _PopupItemTitle = "";
      static int _PopupItemOffset = 0;
      static double _PopupItemOpacity = 0.0;

      /// <summary>
      /// Public fields holding the settings item title and its parent bounds; the title starts null
      /// and the bounds start empty.
      /// </summary>
      public static string SettingsItemTitle;
      static double _SettingsItemOpacity = 0.0;
      public static Rectangle SettingsItemParentBounds;

      #endregion



      #region Internally Handled Events
      /// <summary>
      /// A Windows Forms timer field with no initializer, so it is null until assigned.
      /// </summary>
      static Timer WatchForEscapePress;

      #endregion
      #endregion
    }
    #endregion

  }
}
