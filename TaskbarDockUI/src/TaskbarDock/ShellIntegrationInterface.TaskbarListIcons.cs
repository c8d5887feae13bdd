/*
 * Keeps per-application taskbar icon images and their pixel offsets in settings folders, and tells
 * the connected TaskbarDock instance when one changes. The image is saved as a PNG at the path
 * from AppIcon_GetIconPath, and the offset as profile entries in the file from
 * AppIcon_GetOffsetPath. A zero offset is stored by deleting that file rather than by writing
 * zeros. Each successful change ends in AppIcon_SendChangedNotification, which turns the title
 * into a numeric key and packs the icon type and change kind into flag bits.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using RenvaVex.Common;

using TaskbarDock;
using TaskbarDock.API;
using TaskbarDock.ShellIntegration;
using RequestMessages = TaskbarDock.ShellIntegration.RequestMessages;

namespace TaskbarDock
{
    public static partial class ShellIntegrationInterface
    {
        /// <summary>
        /// A static class to help interface with the multiple instances of TaskbarDock. 
        /// If TaskbarDock is running, you can use this class to interface with the program's core.
        /// </summary>
        public static partial class TaskbarListIcons
        {

            /// <summary>
            /// Selects between the two file sets; Overlay sets bit 0x1 in the change notification.
            /// </summary>
            internal enum AppIconType
            {
                /// <summary>
                /// Regular application icon.
                /// </summary>
                Regular,
                /// <summary>
                /// Overlay Applicatin icon.
                /// </summary>
                Overlay
            }

            /// <summary>
            /// PositionOnly sets bit 0x10 in the notification, telling the receiver that only the
            /// offset changed and the image did not.
            /// </summary>
            internal enum AppIconMode
            {
                /// <summary>
                /// Applicatin Icon
                /// </summary>
                Regular,
                /// <summary>
                /// Icon offsets
                /// </summary>
                PositionOnly
            }

            internal static bool AppIcon_SetPosition(string AppTitle, AppIconType Type, Point Offset)
            {
                string OffsetPath = AppIcon_GetOffsetPath(AppTitle, Type);

                // create the folders if they don't exist
                if (!Directory.Exists(Constants.Directories.SettingsFolders.TaskbarPinnedAppIcons))
                    Directory.CreateDirectory(Constants.Directories.SettingsFolders.TaskbarPinnedAppIcons);
                if (!Directory.Exists(Constants.Directories.SettingsFolders.TaskbarPinnedAppBadges))
                    Directory.CreateDirectory(Constants.Directories.SettingsFolders.TaskbarPinnedAppBadges);

                // Only a successful save or delete leads to a notification, so the receiver is not
                // told about writes that failed.
                bool Saved = false;
                try
                {
                    // A zero offset counts as saved even when no offset file existed to delete.
                    if (Offset == new Point(0, 0))
                    {
                        try
                        {
                            // remove if offset is 0
                            if (File.Exists(OffsetPath)) File.Delete(OffsetPath);
                            Saved = true;
                        }
                        catch { }
                    }
                    else
                    {
                        Saved = Win32.WritePrivateProfileString(OffsetPath, "Offset", "X", Offset.X.ToString());
                        // The Y write runs before the && check, so it is attempted even if X
                        // failed. Saved ends true only when both writes succeeded.
                        Saved = Win32.WritePrivateProfileString(OffsetPath, "Offset", "Y", Offset.Y.ToString()) && Saved;
                    }
                }
                catch { }


                if (Saved) AppIcon_SendChangedNotification(AppTitle, Type, AppIconMode.PositionOnly);
                return Saved;
            }

            /// <summary>
            /// Sets the Application Icon for the specified application title.
            /// Specifying null will clear the icon.
            /// </summary>
            /// <param name="AppTitle">The application title to change the icon of.</param>
            /// <param name="Type">Icon type.</param>
            /// <param name="Bmp">Application icon to use. Specify null to remove.</param>
            /// <param name="Offset">Icon offset.</param>
            /// <returns>Returns true if successful</returns>
            internal static bool AppIcon_Set(string AppTitle, AppIconType Type, Bitmap Bmp, Point Offset)
            {
                string path = AppIcon_GetIconPath(AppTitle, Type);
                string OffsetPath = AppIcon_GetOffsetPath(AppTitle, Type);

                bool Changed = false;
                // A null bitmap with no icon file on disk changes nothing and sends no
                // notification.
                if (Bmp == null)
                {
                    if (File.Exists(path))
                    {
                        // remove files if icon is blank
                        
                        try
                        {
                            File.Delete(path);
                            Changed = true;
                        }
                        catch { }
                        // The offset file is removed only alongside an existing icon, and a
                        // failure here does not clear Changed.
                        try
                        {
                            if (File.Exists(OffsetPath)) File.Delete(OffsetPath);
                        } catch { }
                    }
                }
                else
                {
                    // save icon
                    try
                    {
                        if (!Directory.Exists(Constants.Directories.SettingsFolders.TaskbarPinnedAppIcons))
                            Directory.CreateDirectory(Constants.Directories.SettingsFolders.TaskbarPinnedAppIcons);
                        if (!Directory.Exists(Constants.Directories.SettingsFolders.TaskbarPinnedAppBadges))
                            Directory.CreateDirectory(Constants.Directories.SettingsFolders.TaskbarPinnedAppBadges);

                        // Any exception here, including a failed directory creation, skips the
                        // rest of the block and leaves Changed false.
                        Bmp.Save(path, ImageFormat.Png);
                        // Changed is set once the image is saved; the offset writes below do not
                        // affect it, and their results are ignored.
                        Changed = true;

                        // save icon offset config
                        if (Offset == new Point(0, 0))
                        {
                            try
                            {
                                // remove if offset is 0
                                if (File.Exists(OffsetPath)) File.Delete(OffsetPath);
                            }
                            catch { }
                        }
                        else
                        {
                            Win32.WritePrivateProfileString(OffsetPath, "Offset", "X", Offset.X.ToString());
                            Win32.WritePrivateProfileString(OffsetPath, "Offset", "Y", Offset.Y.ToString());
                        }
                    }
                    catch { }
                }

                if (Changed) AppIcon_SendChangedNotification(AppTitle, Type, AppIconMode.Regular);

                return Changed;
            }

            private static void AppIcon_SendChangedNotification(string AppTitle, AppIconType Type, AppIconMode Mode)
            {
                // Builds a position-weighted character sum of the lowercased title, so titles that
                // differ only in case give the same key. For example, "ab" gives 1 + 1*97 + 2*98 =
                // 294. In an unchecked context, a long title wraps around instead of throwing.
                uint AppTitleHash = 1;
                {
                    uint Pos = 0;
                    foreach (char c in AppTitle.ToLower())
                    {
                        AppTitleHash += (Pos + 1) * c;
                        Pos++;
                    }
                }

                int wParam = 0;
                if (Type == AppIconType.Overlay) wParam |= 0x1;
                // An Overlay position change gives wParam 0x11, while a Regular image change gives
                // 0.
                if (Mode == AppIconMode.PositionOnly) wParam |= 0x0010;


                // Sent with a timeout through Listener, which returns 0 on failure; the result is
                // not checked, so the icon files stay changed even if the receiver never hears of
                // it.
                Listener.SendCommunication(RequestMessages.TaskbarListIcons.TaskbarListIconChanged,
                    (IntPtr)(long)AppTitleHash, (IntPtr)wParam);
            }
        }
    }
}
