/*
 * Turns a per-window raw pixel file into a 16×16 overlay bitmap, stores it in a map keyed by
 * window handle, and keeps, for each link name, the windows whose overlays were updated, ordered
 * most recent first. UpdateOverlayIcon reads and checks the file, swaps the new bitmap into
 * OverlayIconsByWindowHandle and disposes the one it replaces. It then resolves and caches the
 * window's link name to update OverlayIconsWindowHandleToLinkPath and
 * OverlayIconsLinkPathToWindowHandles. Each event declared here gets add and remove accessors that
 * change its backing delegate field with a lock-free compare-and-swap loop. UnhookInternalEvents
 * clears those fields and replaces the three overlay maps with empty ones, so later overlay
 * updates start from nothing.
 */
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
            /// <summary>
            /// Loads the overlay image stored for one window, checks it, and files it under that
            /// window handle. Returns true when the overlay map or link ordering changed, and false
            /// when there was no usable image and nothing was stored for the handle. A missing,
            /// wrong-sized or unreadable file is treated as the overlay being cleared for that
            /// window.
            /// </summary>
            bool UpdateOverlayIcon(IntPtr hwndOverlayIconChanging)
            {
                // Called before the file is read or any map is touched, so every lookup below sees
                // the maps as they stand after this call.
                CleanOverlayIconsList();

                // load icon overlay
                string overlayIconExpectedPath = Path.Combine(SettingsFolders.TaskbarPinnedAppIconOverlays, hwndOverlayIconChanging.ToString("X8") + ".bmp");

                // Stays null unless every step below succeeds; null is what sends the method down
                // the remove-or-ignore branch after the try block.
                Bitmap validatedOverlayIcon = null;

                // sanitize and validate incoming icon
                try
                {
                    // The file name is the handle in uppercase hexadecimal padded to at least
                    // eight digits, so handle 0x1A2B is looked for as 00001A2B.bmp in the overlay
                    // folder; no file means no overlay and falls through to the removal branch.
                    if (File.Exists(overlayIconExpectedPath))
                    {
                        // Working bitmap, handed over to validatedOverlayIcon only after it has
                        // been filled and flipped.
                        Bitmap overlayIcon = null;

                        // Despite the .bmp extension, the whole file is taken as headerless raw
                        // pixels at four bytes per pixel, not decoded as a bitmap file.
                        byte[] rgbaData = File.ReadAllBytes(overlayIconExpectedPath);

                        // Only exactly 16 × 16 × 4 = 1024 bytes is accepted; a file of any other
                        // length, including an empty one, leaves validatedOverlayIcon null.
                        if (rgbaData.Length == 16 * 16 * 4)
                        {
                            // Format32bppArgb keeps each pixel in memory as blue, green, red,
                            // alpha, which is the byte order the copy loop below writes into.
                            overlayIcon = new Bitmap(16, 16, PixelFormat.Format32bppArgb);
                            // LockBits exposes the pixel memory for direct pointer writes until
                            // the matching UnlockBits call below.
                            BitmapData bmpData = overlayIcon.LockBits(new Rectangle(0, 0, overlayIcon.Width, overlayIcon.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);

                            // For a 16-pixel-wide 32-bit bitmap the stride is 64 bytes with no row
                            // padding, so the pointer can walk all 256 pixels as one contiguous
                            // run; this check guards that linear walk.
                            if (bmpData.Scan0 != IntPtr.Zero && bmpData.Stride == 4 * bmpData.Width)
                            {
                                // 4 bytes per pixel
                                int bytesPerPixel = 4;

                                // Pointer access here requires the project to be compiled with
                                // unsafe code allowed.
                                unsafe
                                {
                                    byte* pImgPixel = (byte*)bmpData.Scan0;

                                    // 256 pixels match the 1024-byte file, so the largest index
                                    // read, 255 × 4 + 3 = 1023, stays inside rgbaData.
                                    int pixelCount = bmpData.Height * bmpData.Width;

                                    // sanitize
                                    if (pixelCount == 256)
                                    {
                                        // Set when any pixel carries a nonzero alpha byte, meaning
                                        // the file supplies its own transparency.
                                        bool thereExistAnyAlphaPixelData = false;

                                        // Set when any pixel has a nonzero byte in one of the
                                        // three colour positions, ignoring alpha.
                                        bool thereExistAnyNonAlphaPixelData = false;

                                        // Copies one pixel per pass, byte for byte in the same
                                        // order, so byte 3 of each group lands in the alpha slot
                                        // and bytes 0 to 2 in blue, green and red; pixel 17, for
                                        // example, comes from file bytes 68 to 71.
                                        for (int i = 0; i < pixelCount; ++i)
                                        {
                                            pImgPixel[3] = rgbaData[i * bytesPerPixel + 3];
                                            pImgPixel[2] = rgbaData[i * bytesPerPixel + 2];
                                            pImgPixel[1] = rgbaData[i * bytesPerPixel + 1];
                                            pImgPixel[0] = rgbaData[i * bytesPerPixel + 0];

                                            // Tested on the file byte, which equals what was just
                                            // written into pImgPixel[3].
                                            if (rgbaData[i * bytesPerPixel + 3] != 0)
                                            {
                                                thereExistAnyAlphaPixelData = true;
                                            }

                                            // Reads back the destination bytes just written, so it
                                            // sees the same values as the file's first three bytes
                                            // for this pixel.
                                            if (pImgPixel[0] != 0 || pImgPixel[1] != 0 || pImgPixel[2] != 0)
                                            {
                                                thereExistAnyNonAlphaPixelData = true;
                                            }

                                            // Moves to the next pixel; a plain four-byte step is
                                            // valid because the stride check proved there is no
                                            // padding between rows.
                                            pImgPixel += bytesPerPixel;
                                        }

                                        // if the icon image has color data but no transparency data, make it opaque
                                        if (!thereExistAnyAlphaPixelData && thereExistAnyNonAlphaPixelData)
                                        {
                                            // The pointer restarts at the first pixel for this
                                            // second pass. An all-zero file skips the pass and
                                            // stays fully transparent, and a file with even one
                                            // nonzero alpha byte keeps every alpha value as given,
                                            // including zero alpha on other pixels.
                                            pImgPixel = (byte*)bmpData.Scan0;

                                            for (int i = 0; i < pixelCount; ++i)
                                            {
                                                // Only the alpha byte changes; the colour bytes keep
                                                // the values copied from the file.
                                                pImgPixel[3] = 255;

                                                pImgPixel += bytesPerPixel;
                                            }
                                        }
                                    }
                                }
                            }

                            // Releases the LockBits lock so the written pixels belong to the
                            // bitmap again before it is flipped. The Rotate180FlipX that follows
                            // amounts to a vertical flip, so the first 64 bytes of the file,
                            // copied into the top row, end up as the bottom row.
                            overlayIcon.UnlockBits(bmpData);

                            // correct icon orientation flip bug
                            overlayIcon.RotateFlip(RotateFlipType.Rotate180FlipX);

                            if (overlayIcon != null)
                            {
                                // Ownership moves to validatedOverlayIcon and the local is
                                // cleared, so only one variable in this method refers to the
                                // finished bitmap.
                                validatedOverlayIcon = overlayIcon;
                                overlayIcon = null;
                            }
                        }
                    }
                }
                catch
                {
                }

                // Any exception while reading, locking or flipping is swallowed by the empty
                // catch, which leaves validatedOverlayIcon null and lands here.
                if (validatedOverlayIcon == null)
                {
                    // No valid icon now and none stored before: nothing changed, so the caller
                    // gets false.
                    if (!OverlayIconsByWindowHandle.ContainsKey(hwndOverlayIconChanging))
                    {
                        return false;
                    }
                    else
                    {
                        // An icon was stored for this window but the new file is missing or
                        // invalid, so the old overlay is dropped through RemoveOverlayIcon and the
                        // change is reported as true.
                        RemoveOverlayIcon(hwndOverlayIconChanging);
                        return true;
                    }
                }
                else
                {
                    Bitmap previousOverlayIcon;
                    // TryGetValue leaves previousOverlayIcon null when the handle had no icon, so
                    // the first overlay for a window skips the dispose below.
                    OverlayIconsByWindowHandle.TryGetValue(hwndOverlayIconChanging, out previousOverlayIcon);
                    // The map is pointed at the new bitmap before the old one is disposed, so the
                    // dictionary entry never refers to a disposed bitmap.
                    OverlayIconsByWindowHandle[hwndOverlayIconChanging] = validatedOverlayIcon;
                    // Disposal runs inside a lock on the old bitmap object itself, so it waits for
                    // any other code holding a lock on that same bitmap.
                    if (previousOverlayIcon != null) lock (previousOverlayIcon) previousOverlayIcon.Dispose();

                    // Link name for this window; it stays empty when none is found, and empty
                    // turns off the per-link ordering update below.
                    string linkPath = String.Empty;

                    // A name cached by an earlier call is reused, so the lookup below runs only
                    // until it first yields a non-empty name for this handle.
                    if (OverlayIconsWindowHandleToLinkPath.ContainsKey(hwndOverlayIconChanging))
                    {
                        linkPath = OverlayIconsWindowHandleToLinkPath[hwndOverlayIconChanging];
                    }
                    else
                    {
                        // Only the result of this call is used, and an empty string from it means
                        // the window has no link.
                        linkPath = AppIntegrationInterface.GetBinnedWindowLinkPath(this.Title, hwndOverlayIconChanging);

                        if (linkPath != String.Empty)
                        {
                            try
                            {
                                // Keeps only the last path segment, such as App.lnk; if FileInfo
                                // throws, the full path is kept unchanged.
                                linkPath = new FileInfo(linkPath).Name;
                            }
                            catch { }
                        }

                        // Only non-empty names are cached, so a window whose lookup failed is
                        // looked up again on its next overlay update.
                        if (linkPath != String.Empty)
                            OverlayIconsWindowHandleToLinkPath[hwndOverlayIconChanging] = linkPath;
                    }

                    // Without a link name the icon is still stored, but the window is not added to
                    // any per-link list.
                    if (linkPath != String.Empty)
                    {
                        // Each link name gets its list of window handles on first use.
                        if (!OverlayIconsLinkPathToWindowHandles.ContainsKey(linkPath))
                            OverlayIconsLinkPathToWindowHandles[linkPath] = new List<IntPtr>();

                        // refresh preference
                        if (OverlayIconsLinkPathToWindowHandles[linkPath].Contains(hwndOverlayIconChanging))
                            OverlayIconsLinkPathToWindowHandles[linkPath].Remove(hwndOverlayIconChanging);

                        // Removing any earlier entry and then inserting at index 0 keeps each
                        // handle at most once and orders the list most recently updated first:
                        // with [A, B, C], an update for C gives [C, A, B], and an update for a new
                        // D gives [D, C, A, B].
                        OverlayIconsLinkPathToWindowHandles[linkPath].Insert(0, hwndOverlayIconChanging);
                    }

                    // Reached for every successfully loaded icon, whether or not a link name was
                    // found.
                    return true;
                }
            }


            /// <summary>
            /// Each event in this class uses the same lock-free accessor pattern, explained here
            /// once. The backing field _Created holds an immutable multicast delegate, so adding
            /// never mutates it: a new combined delegate is built and swapped in with
            /// Interlocked.CompareExchange, which writes only if the field still holds the value
            /// that was read. Unlike the others, this event is private, so only code inside
            /// TaskbarItem can subscribe.
            /// </summary>
            private event ItemChangedHandler Created
            {
                // Trace: the field holds H1, a thread builds H1+H2, CompareExchange finds H1 still
                // there, stores H1+H2 and returns H1, which equals comparand, so the loop ends.
                // Had another thread stored H1+H3 meanwhile, the call returns H1+H3, writes
                // nothing, and the next pass combines onto H1+H3, so neither subscription is lost.
                add
                {
                    // The field is read once to seed the first attempt; later attempts reuse the
                    // value CompareExchange returned rather than reading again.
                    ItemChangedHandler priorHandler = _Created;
                    ItemChangedHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        // Delegate.Combine on a null field returns value itself, and with a null
                        // value returns the field unchanged, so the first subscriber and a null
                        // argument need no special case.
                        ItemChangedHandler newHandler = (ItemChangedHandler)Delegate.Combine(comparand, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref _Created, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }

                // Removal mirrors addition: Delegate.Remove drops the last occurrence of value's
                // invocation list, returns the field unchanged when value is not subscribed, and
                // returns null once the last handler is gone.
                remove
                {
                    ItemChangedHandler priorHandler = _Created;
                    ItemChangedHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        ItemChangedHandler newHandler = (ItemChangedHandler)Delegate.Remove(comparand, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref _Created, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }
            }

            /// <summary>
            /// Same interlocked add and remove as Created, on the _BoundsChanged field; each event
            /// has its own field, so a race on one never forces retries on another.
            /// </summary>
            public event ItemChangedHandler BoundsChanged
            {
                add
                {
                    ItemChangedHandler priorHandler = _BoundsChanged;
                    ItemChangedHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        ItemChangedHandler newHandler = (ItemChangedHandler)Delegate.Combine(comparand, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref _BoundsChanged, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }

                remove
                {
                    ItemChangedHandler priorHandler = _BoundsChanged;
                    ItemChangedHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        ItemChangedHandler newHandler = (ItemChangedHandler)Delegate.Remove(comparand, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref _BoundsChanged, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }
            }

            /// <summary>
            /// Accessors over _ExactBoundsChanged; subscribing the same handler twice adds it
            /// twice, and it then runs twice per invocation until it has been removed twice.
            /// </summary>
            public event ItemChangedHandler ExactBoundsChanged
            {
                add
                {
                    ItemChangedHandler priorHandler = _ExactBoundsChanged;
                    ItemChangedHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        ItemChangedHandler newHandler = (ItemChangedHandler)Delegate.Combine(comparand, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref _ExactBoundsChanged, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }

                remove
                {
                    ItemChangedHandler priorHandler = _ExactBoundsChanged;
                    ItemChangedHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        ItemChangedHandler newHandler = (ItemChangedHandler)Delegate.Remove(comparand, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref _ExactBoundsChanged, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }
            }

            /// <summary>
            /// Accessors over _IsPressedChanged. Combine appends to the invocation list, so
            /// handlers run in the order they were subscribed.
            /// </summary>
            public event ItemChangedHandler IsPressedChanged
            {
                add
                {
                    ItemChangedHandler priorHandler = _IsPressedChanged;
                    ItemChangedHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        ItemChangedHandler newHandler = (ItemChangedHandler)Delegate.Combine(comparand, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref _IsPressedChanged, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }

                // Removing a handler that was never added leaves the list as it was;
                // CompareExchange then just writes back the same delegate.
                remove
                {
                    ItemChangedHandler priorHandler = _IsPressedChanged;
                    ItemChangedHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        ItemChangedHandler newHandler = (ItemChangedHandler)Delegate.Remove(comparand, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref _IsPressedChanged, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }
            }

            /// <summary>
            /// Accessors over _IsMouseoverChanged. The field keeps a reference to each handler, so
            /// a subscriber's target object stays reachable as long as this item does, until it
            /// unsubscribes or UnhookInternalEvents clears the field.
            /// </summary>
            public event ItemChangedHandler IsMouseoverChanged
            {
                add
                {
                    ItemChangedHandler priorHandler = _IsMouseoverChanged;
                    ItemChangedHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        ItemChangedHandler newHandler = (ItemChangedHandler)Delegate.Combine(comparand, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref _IsMouseoverChanged, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }

                remove
                {
                    ItemChangedHandler priorHandler = _IsMouseoverChanged;
                    ItemChangedHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        ItemChangedHandler newHandler = (ItemChangedHandler)Delegate.Remove(comparand, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref _IsMouseoverChanged, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }
            }

            /// <summary>
            /// Accessors over _IsDraggingChanged; a null value leaves the field unchanged, since
            /// Delegate.Combine and Delegate.Remove both return the other argument as is when given
            /// null.
            /// </summary>
            public event ItemChangedHandler IsDraggingChanged
            {
                add
                {
                    ItemChangedHandler priorHandler = _IsDraggingChanged;
                    ItemChangedHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        ItemChangedHandler newHandler = (ItemChangedHandler)Delegate.Combine(comparand, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref _IsDraggingChanged, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }

                remove
                {
                    ItemChangedHandler priorHandler = _IsDraggingChanged;
                    ItemChangedHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        ItemChangedHandler newHandler = (ItemChangedHandler)Delegate.Remove(comparand, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref _IsDraggingChanged, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }
            }

            /// <summary>
            /// Accessors over _IsDraggingHoveredChanged. If another thread changes the field
            /// between the read and the swap, the loop retries with the value CompareExchange
            /// returned, so both changes survive.
            /// </summary>
            public event ItemChangedHandler IsDraggingHoveredChanged
            {
                add
                {
                    ItemChangedHandler priorHandler = _IsDraggingHoveredChanged;
                    ItemChangedHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        ItemChangedHandler newHandler = (ItemChangedHandler)Delegate.Combine(comparand, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref _IsDraggingHoveredChanged, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }

                remove
                {
                    ItemChangedHandler priorHandler = _IsDraggingHoveredChanged;
                    ItemChangedHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        ItemChangedHandler newHandler = (ItemChangedHandler)Delegate.Remove(comparand, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref _IsDraggingHoveredChanged, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }
            }

            /// <summary>
            /// Accessors over _IsRunningChanged; the cast back to ItemChangedHandler is needed
            /// because Delegate.Combine and Delegate.Remove return plain Delegate.
            /// </summary>
            public event ItemChangedHandler IsRunningChanged
            {
                add
                {
                    ItemChangedHandler priorHandler = _IsRunningChanged;
                    ItemChangedHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        ItemChangedHandler newHandler = (ItemChangedHandler)Delegate.Combine(comparand, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref _IsRunningChanged, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }

                remove
                {
                    ItemChangedHandler priorHandler = _IsRunningChanged;
                    ItemChangedHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        ItemChangedHandler newHandler = (ItemChangedHandler)Delegate.Remove(comparand, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref _IsRunningChanged, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }
            }

            /// <summary>
            /// Accessors over _IsPinnedChanged, using the same compare-and-swap loop; no lock
            /// object is taken by any event accessor here.
            /// </summary>
            public event ItemChangedHandler IsPinnedChanged
            {
                add
                {
                    ItemChangedHandler priorHandler = _IsPinnedChanged;
                    ItemChangedHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        ItemChangedHandler newHandler = (ItemChangedHandler)Delegate.Combine(comparand, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref _IsPinnedChanged, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }

                remove
                {
                    ItemChangedHandler priorHandler = _IsPinnedChanged;
                    ItemChangedHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        ItemChangedHandler newHandler = (ItemChangedHandler)Delegate.Remove(comparand, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref _IsPinnedChanged, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }
            }

            /// <summary>
            /// Accessors over _IsScrolledOffScreenChanged. Example: with H1+H2+H1 subscribed,
            /// removing H1 drops only the last occurrence and leaves H1+H2.
            /// </summary>
            public event ItemChangedHandler IsScrolledOffScreenChanged
            {
                add
                {
                    ItemChangedHandler priorHandler = _IsScrolledOffScreenChanged;
                    ItemChangedHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        ItemChangedHandler newHandler = (ItemChangedHandler)Delegate.Combine(comparand, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref _IsScrolledOffScreenChanged, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }

                remove
                {
                    ItemChangedHandler priorHandler = _IsScrolledOffScreenChanged;
                    ItemChangedHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        ItemChangedHandler newHandler = (ItemChangedHandler)Delegate.Remove(comparand, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref _IsScrolledOffScreenChanged, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }
            }

            /// <summary>
            /// Accessors over _ChildWindowsChanged.
            /// </summary>
            public event ItemChangedHandler ChildWindowsChanged
            {
                add
                {
                    ItemChangedHandler priorHandler = _ChildWindowsChanged;
                    ItemChangedHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        ItemChangedHandler newHandler = (ItemChangedHandler)Delegate.Combine(comparand, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref _ChildWindowsChanged, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }

                // Removing the only handler makes Delegate.Remove return null, so the field
                // returns to its empty state.
                remove
                {
                    ItemChangedHandler priorHandler = _ChildWindowsChanged;
                    ItemChangedHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        ItemChangedHandler newHandler = (ItemChangedHandler)Delegate.Remove(comparand, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref _ChildWindowsChanged, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }
            }

            /// <summary>
            /// Accessors over _OpenLinksChanged with the same retrying swap.
            /// </summary>
            public event ItemChangedHandler OpenLinksChanged
            {
                add
                {
                    ItemChangedHandler priorHandler = _OpenLinksChanged;
                    ItemChangedHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        ItemChangedHandler newHandler = (ItemChangedHandler)Delegate.Combine(comparand, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref _OpenLinksChanged, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }

                remove
                {
                    ItemChangedHandler priorHandler = _OpenLinksChanged;
                    ItemChangedHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        ItemChangedHandler newHandler = (ItemChangedHandler)Delegate.Remove(comparand, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref _OpenLinksChanged, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }
            }

            /// <summary>
            /// Accessors over _OpenWindowHandlesChanged. Because a multicast delegate is immutable,
            /// code that read the field earlier keeps its own snapshot, unaffected by later adds or
            /// removes.
            /// </summary>
            public event ItemChangedHandler OpenWindowHandlesChanged
            {
                add
                {
                    ItemChangedHandler priorHandler = _OpenWindowHandlesChanged;
                    ItemChangedHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        ItemChangedHandler newHandler = (ItemChangedHandler)Delegate.Combine(comparand, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref _OpenWindowHandlesChanged, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }

                remove
                {
                    ItemChangedHandler priorHandler = _OpenWindowHandlesChanged;
                    ItemChangedHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        ItemChangedHandler newHandler = (ItemChangedHandler)Delegate.Remove(comparand, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref _OpenWindowHandlesChanged, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }
            }

            /// <summary>
            /// Same pattern typed to ItemSettingChangedHandler and stored in _SettingChanged; the
            /// generic CompareExchange and the casts use that type too, so the field only ever
            /// holds a delegate of that type.
            /// </summary>
            public event ItemSettingChangedHandler SettingChanged
            {
                add
                {
                    ItemSettingChangedHandler priorHandler = _SettingChanged;
                    ItemSettingChangedHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        ItemSettingChangedHandler newHandler = (ItemSettingChangedHandler)Delegate.Combine(comparand, value);
                        priorHandler = Interlocked.CompareExchange<ItemSettingChangedHandler>(
                      ref _SettingChanged, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }

                remove
                {
                    ItemSettingChangedHandler priorHandler = _SettingChanged;
                    ItemSettingChangedHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        ItemSettingChangedHandler newHandler = (ItemSettingChangedHandler)Delegate.Remove(comparand, value);
                        priorHandler = Interlocked.CompareExchange<ItemSettingChangedHandler>(
                      ref _SettingChanged, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }
            }

            /// <summary>
            /// Accessors over _BinnedLinksChanged, identical in shape to the ItemChangedHandler
            /// events above.
            /// </summary>
            public event ItemChangedHandler BinnedLinksChanged
            {
                add
                {
                    ItemChangedHandler priorHandler = _BinnedLinksChanged;
                    ItemChangedHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        ItemChangedHandler newHandler = (ItemChangedHandler)Delegate.Combine(comparand, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref _BinnedLinksChanged, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }

                remove
                {
                    ItemChangedHandler priorHandler = _BinnedLinksChanged;
                    ItemChangedHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        ItemChangedHandler newHandler = (ItemChangedHandler)Delegate.Remove(comparand, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref _BinnedLinksChanged, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }
            }

            /// <summary>
            /// Accessors over _IconNeedsUpdating.
            /// </summary>
            public event ItemChangedHandler IconNeedsUpdating
            {
                add
                {
                    ItemChangedHandler priorHandler = _IconNeedsUpdating;
                    ItemChangedHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        ItemChangedHandler newHandler = (ItemChangedHandler)Delegate.Combine(comparand, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref _IconNeedsUpdating, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }

                remove
                {
                    ItemChangedHandler priorHandler = _IconNeedsUpdating;
                    ItemChangedHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        ItemChangedHandler newHandler = (ItemChangedHandler)Delegate.Remove(comparand, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref _IconNeedsUpdating, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }
            }

            /// <summary>
            /// Accessors over _BadgeNeedsUpdating.
            /// </summary>
            public event ItemChangedHandler BadgeNeedsUpdating
            {
                add
                {
                    ItemChangedHandler priorHandler = _BadgeNeedsUpdating;
                    ItemChangedHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        ItemChangedHandler newHandler = (ItemChangedHandler)Delegate.Combine(comparand, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref _BadgeNeedsUpdating, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }

                remove
                {
                    ItemChangedHandler priorHandler = _BadgeNeedsUpdating;
                    ItemChangedHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        ItemChangedHandler newHandler = (ItemChangedHandler)Delegate.Remove(comparand, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref _BadgeNeedsUpdating, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }
            }

            /// <summary>
            /// Accessors over _OverlayIconChanged. UpdateOverlayIcon itself does not raise it; that
            /// method reports a change only through its return value.
            /// </summary>
            public event ItemChangedHandler OverlayIconChanged
            {
                add
                {
                    ItemChangedHandler priorHandler = _OverlayIconChanged;
                    ItemChangedHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        ItemChangedHandler newHandler = (ItemChangedHandler)Delegate.Combine(comparand, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref _OverlayIconChanged, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }

                remove
                {
                    ItemChangedHandler priorHandler = _OverlayIconChanged;
                    ItemChangedHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        ItemChangedHandler newHandler = (ItemChangedHandler)Delegate.Remove(comparand, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref _OverlayIconChanged, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }
            }

            /// <summary>
            /// Accessors over _Removed; like the other handler fields, it is reset to null by
            /// UnhookInternalEvents.
            /// </summary>
            public event ItemChangedHandler Removed
            {
                add
                {
                    ItemChangedHandler priorHandler = _Removed;
                    ItemChangedHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        ItemChangedHandler newHandler = (ItemChangedHandler)Delegate.Combine(comparand, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref _Removed, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }

                remove
                {
                    ItemChangedHandler priorHandler = _Removed;
                    ItemChangedHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        ItemChangedHandler newHandler = (ItemChangedHandler)Delegate.Remove(comparand, value);
                        priorHandler = Interlocked.CompareExchange<ItemChangedHandler>(
                      ref _Removed, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }
            }

            /// <summary>
            /// Accessors over _HotkeyChordLaunched, typed with the delegate
            /// Taskbar.HotkeyChordLaunchedEventEventHandler; otherwise the same retrying swap.
            /// </summary>
            public event Taskbar.HotkeyChordLaunchedEventEventHandler HotkeyChordLaunched
            {
                add
                {
                    Taskbar.HotkeyChordLaunchedEventEventHandler priorHandler = _HotkeyChordLaunched;
                    Taskbar.HotkeyChordLaunchedEventEventHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        Taskbar.HotkeyChordLaunchedEventEventHandler newHandler = (Taskbar.HotkeyChordLaunchedEventEventHandler)Delegate.Combine(comparand, value);
                        priorHandler = Interlocked.CompareExchange<Taskbar.HotkeyChordLaunchedEventEventHandler>(
                      ref _HotkeyChordLaunched, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }

                remove
                {
                    Taskbar.HotkeyChordLaunchedEventEventHandler priorHandler = _HotkeyChordLaunched;
                    Taskbar.HotkeyChordLaunchedEventEventHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        Taskbar.HotkeyChordLaunchedEventEventHandler newHandler = (Taskbar.HotkeyChordLaunchedEventEventHandler)Delegate.Remove(comparand, value);
                        priorHandler = Interlocked.CompareExchange<Taskbar.HotkeyChordLaunchedEventEventHandler>(
                      ref _HotkeyChordLaunched, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }
            }

            /// <summary>
            /// Accessors over _StatNotifyEvent, typed with Taskbar.StatNotifyEventHandler.
            /// </summary>
            public event Taskbar.StatNotifyEventHandler StatNotifyEvent
            {
                add
                {
                    Taskbar.StatNotifyEventHandler priorHandler = _StatNotifyEvent;
                    Taskbar.StatNotifyEventHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        Taskbar.StatNotifyEventHandler newHandler = (Taskbar.StatNotifyEventHandler)Delegate.Combine(comparand, value);
                        priorHandler = Interlocked.CompareExchange<Taskbar.StatNotifyEventHandler>(
                      ref _StatNotifyEvent, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }

                remove
                {
                    Taskbar.StatNotifyEventHandler priorHandler = _StatNotifyEvent;
                    Taskbar.StatNotifyEventHandler comparand;
                    do
                    {
                        comparand = priorHandler;
                        Taskbar.StatNotifyEventHandler newHandler = (Taskbar.StatNotifyEventHandler)Delegate.Remove(comparand, value);
                        priorHandler = Interlocked.CompareExchange<Taskbar.StatNotifyEventHandler>(
                      ref _StatNotifyEvent, newHandler, comparand);
                    }
                    while (priorHandler != comparand);
                }
            }

            /// <summary>
            /// Drops all subscribers at once by assigning null directly to each backing field.
            /// These are plain assignments, not the CompareExchange loop the accessors use. The
            /// list also covers handler fields whose events are declared elsewhere in TaskbarItem.
            /// </summary>
            void UnhookInternalEvents()
            {
                _Created = null;
                _BoundsChanged = null;
                _ExactBoundsChanged = null;
                _IsPressedChanged = null;
                _IsMouseoverChanged = null;
                _IsDraggingChanged = null;
                _IsDraggingHoveredChanged = null;
                _IsRunningChanged = null;
                _IsPinnedChanged = null;
                _IsScrolledOffScreenChanged = null;
                _ChildWindowsChanged = null;
                _OpenLinksChanged = null;
                _OpenWindowHandlesChanged = null;
                _BinnedLinksChanged = null;
                _IconNeedsUpdating = null;
                _BadgeNeedsUpdating = null;
                _SettingChanged = null;
                _PopupInitalize = null;
                _PopupUninitalize = null;
                _PopupOpacityChanged = null;
                _PopupLocationChanged = null;
                _OpenLinkLiveOrderingChanged = null;
                _HotkeyChordLaunched = null;
                _OverlayIconChanged = null;
                _StatNotifyEvent = null;

                // The three overlay maps are replaced with new empty dictionaries rather than
                // cleared in place, so afterwards UpdateOverlayIcon finds no stored icons, no
                // cached link names and no per-link handle order.
                OverlayIconsByWindowHandle = new Dictionary<IntPtr, Bitmap>();
                OverlayIconsWindowHandleToLinkPath = new Dictionary<IntPtr, string>();
                OverlayIconsLinkPathToWindowHandles = new Dictionary<string, List<IntPtr>>();
            }
        }

        #endregion
    }
}
