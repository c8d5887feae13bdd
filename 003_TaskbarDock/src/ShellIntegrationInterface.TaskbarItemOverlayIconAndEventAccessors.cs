using System;

using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Windows.Forms;

using System.Threading;
using System.Linq;

using TaskbarDock;
using TaskbarDock.Constants;
using static TaskbarDock.Constants.Directories;

using Utils = TaskbarDock.Utils;

namespace TaskbarDock
{
    public static partial class ShellIntegrationInterface
    {
        #region Item

        public partial class TaskbarItem : IDisposable
        {
            bool UpdateOverlayIcon(IntPtr hwndOverlayIconChanging)
            {
                CleanOverlayIconsList();

                // load icon overlay
                string overlayIconExpectedPath = Path.Combine(SettingsFolders.TaskbarPinnedAppIconOverlays, hwndOverlayIconChanging.ToString("X8") + ".bmp");

                Bitmap validatedOverlayIcon = null;

                // sanitize and validate incoming icon
                try
                {
                    if (File.Exists(overlayIconExpectedPath))
                    {
                        Bitmap overlayIcon = null;

                        byte[] rgbaData = File.ReadAllBytes(overlayIconExpectedPath);

                        if (rgbaData.Length == 16 * 16 * 4)
                        {
                            overlayIcon = new Bitmap(16, 16, PixelFormat.Format32bppArgb);
                            BitmapData bmpData = overlayIcon.LockBits(new Rectangle(0, 0, overlayIcon.Width, overlayIcon.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);

                            if (bmpData.Scan0 != IntPtr.Zero && bmpData.Stride == 4 * bmpData.Width)
                            {
                                // 4 bytes per pixel
                                int bytesPerPixel = 4;

                                unsafe
                                {
                                    byte* pImgPixel = (byte*)bmpData.Scan0;

                                    int pixelCount = bmpData.Height * bmpData.Width;

                                    // sanitize
                                    if (pixelCount == 256)
                                    {
                                        bool thereExistAnyAlphaPixelData = false;

                                        bool thereExistAnyNonAlphaPixelData = false;

                                        for (int i = 0; i < pixelCount; ++i)
                                        {
                                            pImgPixel[3] = rgbaData[i * bytesPerPixel + 3];
                                            pImgPixel[2] = rgbaData[i * bytesPerPixel + 2];
                                            pImgPixel[1] = rgbaData[i * bytesPerPixel + 1];
                                            pImgPixel[0] = rgbaData[i * bytesPerPixel + 0];

                                            if (rgbaData[i * bytesPerPixel + 3] != 0)
                                            {
                                                thereExistAnyAlphaPixelData = true;
                                            }

                                            if (pImgPixel[0] != 0 || pImgPixel[1] != 0 || pImgPixel[2] != 0)
                                            {
                                                thereExistAnyNonAlphaPixelData = true;
                                            }

                                            pImgPixel += bytesPerPixel;
                                        }

                                        // if the icon image has color data but no transparency data, make it opaque
                                        if (!thereExistAnyAlphaPixelData && thereExistAnyNonAlphaPixelData)
                                        {
                                            pImgPixel = (byte*)bmpData.Scan0;

                                            for (int i = 0; i < pixelCount; ++i)
                                            {
                                                pImgPixel[3] = 255;

                                                pImgPixel += bytesPerPixel;
                                            }
                                        }
                                    }
                                }
                            }

                            overlayIcon.UnlockBits(bmpData);

                            // correct icon orientation flip bug
                            overlayIcon.RotateFlip(RotateFlipType.Rotate180FlipX);

                            if (overlayIcon != null)
                            {
                                validatedOverlayIcon = overlayIcon;
                                overlayIcon = null;
                            }
                        }
                    }
                }
                catch
                {
                }

                if (validatedOverlayIcon == null)
                {
                    if (!OverlayIconsByWindowHandle.ContainsKey(hwndOverlayIconChanging))
                    {
                        return false;
                    }
                    else
                    {
                        RemoveOverlayIcon(hwndOverlayIconChanging);
                        return true;
                    }
                }
                else
                {
                    Bitmap previousOverlayIcon;
                    OverlayIconsByWindowHandle.TryGetValue(hwndOverlayIconChanging, out previousOverlayIcon);
                    OverlayIconsByWindowHandle[hwndOverlayIconChanging] = validatedOverlayIcon;
                    if (previousOverlayIcon != null) lock (previousOverlayIcon) previousOverlayIcon.Dispose();

                    string linkPath = String.Empty;

                    if (OverlayIconsWindowHandleToLinkPath.ContainsKey(hwndOverlayIconChanging))
                    {
                        linkPath = OverlayIconsWindowHandleToLinkPath[hwndOverlayIconChanging];
                    }
                    else
                    {
                        linkPath = AppIntegrationInterface.GetBinnedWindowLinkPath(this.Title, hwndOverlayIconChanging);

                        if (linkPath != String.Empty)
                        {
                            try
                            {
                                linkPath = new FileInfo(linkPath).Name;
                            }
                            catch { }
                        }

                        if (linkPath != String.Empty)
                            OverlayIconsWindowHandleToLinkPath[hwndOverlayIconChanging] = linkPath;
                    }

                    if (linkPath != String.Empty)
                    {
                        if (!OverlayIconsLinkPathToWindowHandles.ContainsKey(linkPath))
                            OverlayIconsLinkPathToWindowHandles[linkPath] = new List<IntPtr>();

                        // refresh preference
                        if (OverlayIconsLinkPathToWindowHandles[linkPath].Contains(hwndOverlayIconChanging))
                            OverlayIconsLinkPathToWindowHandles[linkPath].Remove(hwndOverlayIconChanging);

                        OverlayIconsLinkPathToWindowHandles[linkPath].Insert(0, hwndOverlayIconChanging);
                    }

                    return true;
                }
            }


            private event ItemChangedHandler Created
            {
                add
                {
                    ItemChangedHandler priorHandler = ax;
                    ItemChangedHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        ItemChangedHandler latestValue = (ItemChangedHandler)Delegate.Combine(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref ax, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }

                remove
                {
                    ItemChangedHandler priorHandler = ax;
                    ItemChangedHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        ItemChangedHandler latestValue = (ItemChangedHandler)Delegate.Remove(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref ax, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }
            }

            public event ItemChangedHandler BoundsChanged
            {
                add
                {
                    ItemChangedHandler priorHandler = ay;
                    ItemChangedHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        ItemChangedHandler latestValue = (ItemChangedHandler)Delegate.Combine(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref ay, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }

                remove
                {
                    ItemChangedHandler priorHandler = ay;
                    ItemChangedHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        ItemChangedHandler latestValue = (ItemChangedHandler)Delegate.Remove(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref ay, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }
            }

            public event ItemChangedHandler ExactBoundsChanged
            {
                add
                {
                    ItemChangedHandler priorHandler = az;
                    ItemChangedHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        ItemChangedHandler latestValue = (ItemChangedHandler)Delegate.Combine(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref az, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }

                remove
                {
                    ItemChangedHandler priorHandler = az;
                    ItemChangedHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        ItemChangedHandler latestValue = (ItemChangedHandler)Delegate.Remove(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref az, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }
            }

            public event ItemChangedHandler IsPressedChanged
            {
                add
                {
                    ItemChangedHandler priorHandler = ba;
                    ItemChangedHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        ItemChangedHandler latestValue = (ItemChangedHandler)Delegate.Combine(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref ba, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }

                remove
                {
                    ItemChangedHandler priorHandler = ba;
                    ItemChangedHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        ItemChangedHandler latestValue = (ItemChangedHandler)Delegate.Remove(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref ba, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }
            }

            public event ItemChangedHandler IsMouseoverChanged
            {
                add
                {
                    ItemChangedHandler priorHandler = bb;
                    ItemChangedHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        ItemChangedHandler latestValue = (ItemChangedHandler)Delegate.Combine(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref bb, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }

                remove
                {
                    ItemChangedHandler priorHandler = bb;
                    ItemChangedHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        ItemChangedHandler latestValue = (ItemChangedHandler)Delegate.Remove(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref bb, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }
            }

            public event ItemChangedHandler IsDraggingChanged
            {
                add
                {
                    ItemChangedHandler priorHandler = bc;
                    ItemChangedHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        ItemChangedHandler latestValue = (ItemChangedHandler)Delegate.Combine(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref bc, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }

                remove
                {
                    ItemChangedHandler priorHandler = bc;
                    ItemChangedHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        ItemChangedHandler latestValue = (ItemChangedHandler)Delegate.Remove(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref bc, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }
            }

            public event ItemChangedHandler IsDraggingHoveredChanged
            {
                add
                {
                    ItemChangedHandler priorHandler = bd;
                    ItemChangedHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        ItemChangedHandler latestValue = (ItemChangedHandler)Delegate.Combine(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref bd, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }

                remove
                {
                    ItemChangedHandler priorHandler = bd;
                    ItemChangedHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        ItemChangedHandler latestValue = (ItemChangedHandler)Delegate.Remove(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref bd, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }
            }

            public event ItemChangedHandler IsRunningChanged
            {
                add
                {
                    ItemChangedHandler priorHandler = be;
                    ItemChangedHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        ItemChangedHandler latestValue = (ItemChangedHandler)Delegate.Combine(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref be, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }

                remove
                {
                    ItemChangedHandler priorHandler = be;
                    ItemChangedHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        ItemChangedHandler latestValue = (ItemChangedHandler)Delegate.Remove(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref be, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }
            }

            public event ItemChangedHandler IsPinnedChanged
            {
                add
                {
                    ItemChangedHandler priorHandler = bf;
                    ItemChangedHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        ItemChangedHandler latestValue = (ItemChangedHandler)Delegate.Combine(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref bf, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }

                remove
                {
                    ItemChangedHandler priorHandler = bf;
                    ItemChangedHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        ItemChangedHandler latestValue = (ItemChangedHandler)Delegate.Remove(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref bf, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }
            }

            public event ItemChangedHandler IsScrolledOffScreenChanged
            {
                add
                {
                    ItemChangedHandler priorHandler = bg;
                    ItemChangedHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        ItemChangedHandler latestValue = (ItemChangedHandler)Delegate.Combine(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref bg, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }

                remove
                {
                    ItemChangedHandler priorHandler = bg;
                    ItemChangedHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        ItemChangedHandler latestValue = (ItemChangedHandler)Delegate.Remove(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref bg, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }
            }

            public event ItemChangedHandler ChildWindowsChanged
            {
                add
                {
                    ItemChangedHandler priorHandler = bh;
                    ItemChangedHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        ItemChangedHandler latestValue = (ItemChangedHandler)Delegate.Combine(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref bh, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }

                remove
                {
                    ItemChangedHandler priorHandler = bh;
                    ItemChangedHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        ItemChangedHandler latestValue = (ItemChangedHandler)Delegate.Remove(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref bh, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }
            }

            public event ItemChangedHandler OpenLinksChanged
            {
                add
                {
                    ItemChangedHandler priorHandler = bi;
                    ItemChangedHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        ItemChangedHandler latestValue = (ItemChangedHandler)Delegate.Combine(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref bi, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }

                remove
                {
                    ItemChangedHandler priorHandler = bi;
                    ItemChangedHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        ItemChangedHandler latestValue = (ItemChangedHandler)Delegate.Remove(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref bi, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }
            }

            public event ItemChangedHandler OpenWindowHandlesChanged
            {
                add
                {
                    ItemChangedHandler priorHandler = bj;
                    ItemChangedHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        ItemChangedHandler latestValue = (ItemChangedHandler)Delegate.Combine(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref bj, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }

                remove
                {
                    ItemChangedHandler priorHandler = bj;
                    ItemChangedHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        ItemChangedHandler latestValue = (ItemChangedHandler)Delegate.Remove(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref bj, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }
            }

            public event ItemSettingChangedHandler SettingChanged
            {
                add
                {
                    ItemSettingChangedHandler priorHandler = bk;
                    ItemSettingChangedHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        ItemSettingChangedHandler latestValue = (ItemSettingChangedHandler)Delegate.Combine(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<ItemSettingChangedHandler>(
                      ref bk, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }

                remove
                {
                    ItemSettingChangedHandler priorHandler = bk;
                    ItemSettingChangedHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        ItemSettingChangedHandler latestValue = (ItemSettingChangedHandler)Delegate.Remove(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<ItemSettingChangedHandler>(
                      ref bk, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }
            }

            public event ItemChangedHandler BinnedLinksChanged
            {
                add
                {
                    ItemChangedHandler priorHandler = bl;
                    ItemChangedHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        ItemChangedHandler latestValue = (ItemChangedHandler)Delegate.Combine(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref bl, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }

                remove
                {
                    ItemChangedHandler priorHandler = bl;
                    ItemChangedHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        ItemChangedHandler latestValue = (ItemChangedHandler)Delegate.Remove(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref bl, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }
            }

            public event ItemChangedHandler IconNeedsUpdating
            {
                add
                {
                    ItemChangedHandler priorHandler = bm;
                    ItemChangedHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        ItemChangedHandler latestValue = (ItemChangedHandler)Delegate.Combine(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref bm, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }

                remove
                {
                    ItemChangedHandler priorHandler = bm;
                    ItemChangedHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        ItemChangedHandler latestValue = (ItemChangedHandler)Delegate.Remove(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref bm, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }
            }

            public event ItemChangedHandler BadgeNeedsUpdating
            {
                add
                {
                    ItemChangedHandler priorHandler = bn;
                    ItemChangedHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        ItemChangedHandler latestValue = (ItemChangedHandler)Delegate.Combine(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref bn, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }

                remove
                {
                    ItemChangedHandler priorHandler = bn;
                    ItemChangedHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        ItemChangedHandler latestValue = (ItemChangedHandler)Delegate.Remove(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref bn, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }
            }

            public event ItemChangedHandler OverlayIconChanged
            {
                add
                {
                    ItemChangedHandler priorHandler = bo;
                    ItemChangedHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        ItemChangedHandler latestValue = (ItemChangedHandler)Delegate.Combine(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref bo, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }

                remove
                {
                    ItemChangedHandler priorHandler = bo;
                    ItemChangedHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        ItemChangedHandler latestValue = (ItemChangedHandler)Delegate.Remove(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref bo, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }
            }

            public event ItemChangedHandler Removed
            {
                add
                {
                    ItemChangedHandler priorHandler = bp;
                    ItemChangedHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        ItemChangedHandler latestValue = (ItemChangedHandler)Delegate.Combine(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref bp, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }

                remove
                {
                    ItemChangedHandler priorHandler = bp;
                    ItemChangedHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        ItemChangedHandler latestValue = (ItemChangedHandler)Delegate.Remove(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref bp, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }
            }

            public event Taskbar.HotkeyChordLaunchedEventEventHandler HotkeyChordLaunched
            {
                add
                {
                    Taskbar.HotkeyChordLaunchedEventEventHandler priorHandler = bq;
                    Taskbar.HotkeyChordLaunchedEventEventHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        Taskbar.HotkeyChordLaunchedEventEventHandler latestValue = (Taskbar.HotkeyChordLaunchedEventEventHandler)Delegate.Combine(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<Taskbar.HotkeyChordLaunchedEventEventHandler>(
                      ref bq, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }

                remove
                {
                    Taskbar.HotkeyChordLaunchedEventEventHandler priorHandler = bq;
                    Taskbar.HotkeyChordLaunchedEventEventHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        Taskbar.HotkeyChordLaunchedEventEventHandler latestValue = (Taskbar.HotkeyChordLaunchedEventEventHandler)Delegate.Remove(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<Taskbar.HotkeyChordLaunchedEventEventHandler>(
                      ref bq, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }
            }

            public event Taskbar.StatNotifyEventHandler StatNotifyEvent
            {
                add
                {
                    Taskbar.StatNotifyEventHandler priorHandler = br;
                    Taskbar.StatNotifyEventHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        Taskbar.StatNotifyEventHandler latestValue = (Taskbar.StatNotifyEventHandler)Delegate.Combine(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<Taskbar.StatNotifyEventHandler>(
                      ref br, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }

                remove
                {
                    Taskbar.StatNotifyEventHandler priorHandler = br;
                    Taskbar.StatNotifyEventHandler newHandler;
                    do
                    {
                        newHandler = priorHandler;
                        Taskbar.StatNotifyEventHandler latestValue = (Taskbar.StatNotifyEventHandler)Delegate.Remove(newHandler, value);
                        priorHandler = Interlocked.CompareExchange<Taskbar.StatNotifyEventHandler>(
                      ref br, latestValue, newHandler);
                    }
                    while (priorHandler != newHandler);
                }
            }

            void UnhookInternalEvents()
            {
                ax = null;
                ay = null;
                az = null;
                ba = null;
                bb = null;
                bc = null;
                bd = null;
                be = null;
                bf = null;
                bg = null;
                bh = null;
                bi = null;
                bj = null;
                bl = null;
                bm = null;
                bn = null;
                bk = null;
                am = null;
                an = null;
                ao = null;
                ap = null;
                aw = null;
                bq = null;
                bo = null;
                br = null;

                OverlayIconsByWindowHandle = new Dictionary<IntPtr, Bitmap>();
                OverlayIconsWindowHandleToLinkPath = new Dictionary<IntPtr, string>();
                OverlayIconsLinkPathToWindowHandles = new Dictionary<string, List<IntPtr>>();
            }
        }

        #endregion
    }
}
