using System;
using System.Windows.Forms;

using TaskbarDock.API;
using TaskbarDock.ShellIntegration;
using System.Drawing;

namespace TaskbarDock
{
    public static partial class ShellIntegrationInterface
    {
        /// <summary>
        /// A static class to help interface with the multiple instances of TaskbarDock. If TaskbarDock is running, you can use this class to interface with the program's core.
        /// </summary>
        public static class JumpList
        {
            /// <summary>
            /// Jump list bounding rectangle
            /// </summary>
            public static Rectangle Bounds { get { return Data.JumpListBounds; } }

            /// <summary>
            /// Jump list opacity percentage
            /// </summary>
            public static uint Opacity { get { return Data.JumpListOpacity; } }


            /// <summary>
            /// Jump list Window Handle
            /// </summary>
            public static IntPtr Handle { get { return Data.JumpListHandle; } }

            public delegate void JumplistOverrideCallback(IntPtr Action, IntPtr Param);
            public static JumplistOverrideCallback JumplistOverrideItemClicked = null;

            static JumpList()
            {
                // setup jumplist override callbacck
                Notifications.JumpListOverrideAction += delegate(IntPtr wParam, IntPtr lParam)
                {
                    JumplistOverrideCallback Callback = JumplistOverrideItemClicked;
                    JumplistOverrideItemClicked = null;
                    if(Callback != null)Callback(wParam, lParam);
                };
            }
        }
    }
}
