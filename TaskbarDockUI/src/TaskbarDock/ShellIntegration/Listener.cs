using System;
using System.Windows.Forms;
using TaskbarDock.API;
using RenvaVex.Common;

namespace TaskbarDock.ShellIntegration
{
    /// <summary>
    /// Static class to help run TaskbarDock within other programs. 
    /// </summary>
    /// <remarks>
    /// The main methods to use are Start, Stop, PostCommunication and SendCommunication.
    /// </remarks>
    internal static class Listener
    {
        /// <summary>
        /// Gets the Listener's Window Handle
        /// </summary>
        public static IntPtr LocalHostWindow
        {
            get
            {
                if (LocalHost == null) return IntPtr.Zero;
                try
                {
                    return LocalHost.Handle;
                }
                catch
                {
                    return IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Starts the shell listener to accept all communications if TaskbarDock is running.
        /// </summary>
        public static void Start()
        {
            if (Started) return;
            Started = true;

            LocalHost = new HostWindow();
                Notifications.HookUpToListener();
                LocalHost.UserMessageRecieved += new HostWindow.UserMessageHandler(LocalHost_UserMessageRecieved);

            Win32.PostMessage(Win32.HWND_BROADCAST, NotificationMessages.Initalization.TaskbarDockUICreated, LocalHost.Hwnd, (IntPtr)1 /* return reply */);
        }

        /// <summary>
        /// Stops the shell listener.
        /// </summary>
        public static void Stop()
        {
            if (Exiting || !Started) return;
            Exiting = true;

            CloseConnection();
            if (!LocalHost.IsDisposed)
            {
                try
                {
                    LocalHost.AllowClose = true;
                    LocalHost.Close();
                }
                catch { }
            }
        }

        /// <summary>
        /// Sent when this class detects that there is a TaskbarDock instance running.
        /// </summary>
        public static event MethodInvoker ConnectionEstablished = null;
        /// <summary>
        /// Returns true whether or not a connection to a running TaskbarDock instance has been made.
        /// </summary>
        public static bool IsConnectionEstablished { get { if (RemoteHost != IntPtr.Zero && !Win32.IsWindow(RemoteHost)) RemoteHost = IntPtr.Zero; return RemoteHost != IntPtr.Zero; } }

        private static IntPtr RemoteHost = IntPtr.Zero;

        internal static HostWindow LocalHost = null;
        private static bool Started = false;
        private static bool Exiting = false;

        /// <summary>
        /// Safely communicates with TaskbarDock. This function doesn't wait for a response like SendCommunication does.
        /// </summary>
        /// <param name="Msg">Communication Message</param>
        /// <param name="wParam">Communication wPararm</param>
        /// <param name="lParam">Communication lParam</param>
        public static void PostCommunication(int Msg, IntPtr wParam, IntPtr lParam)
        {
            Win32.PostMessage(RemoteHost, Msg, wParam, lParam);
        }
        /// <summary>
        /// Sends communication with TaskbarDock. If the program doesn't respond in a fixed amount of time, this function will return 0.
        /// </summary>
        /// <param name="Msg">Communication Message</param>
        /// <param name="wParam">Communication wPararm</param>
        /// <param name="lParam">Communication lParam</param>
        /// <returns>Returns 0 on failure.</returns>
        public static IntPtr SendCommunication(int Msg, IntPtr wParam, IntPtr lParam)
        {
            return Win32.SendMessageTimeout(RemoteHost, Msg, wParam, lParam);
        }

        // Handle init communication
        private static void LocalHost_UserMessageRecieved(int Msg, IntPtr wParam, IntPtr lParam)
        {
            if (Msg == NotificationMessages.Initalization.TaskbarDockCreated)
            {
                if (!Started || Exiting) return;

                // hello, remote server
                if (wParam == IntPtr.Zero) return;
                if (lParam == IntPtr.Zero)
                {
                    Win32.PostMessage(wParam, NotificationMessages.Initalization.TaskbarDockUICreated, LocalHost.Hwnd, (IntPtr)1 /* return reply */);
                }
                else if (lParam == LocalHost.Hwnd)
                {
                    // handling a response from the remote server
                    if (wParam == RemoteHost) return;

                    RemoteHost = wParam;
                    if(ConnectionEstablished != null)ConnectionEstablished();
                }
            }
        }

        // closes connection and notifies the remote server we're leaving
        private static void CloseConnection()
        {
            if (IsConnectionEstablished)
            {
                Win32.PostMessage(RemoteHost, NotificationMessages.Initalization.TaskbarDockUICreated, LocalHost.Hwnd, (IntPtr)0 /* no reply */);
                RemoteHost = IntPtr.Zero;
            }
        }



        /// <summary>
        /// Window message listener
        /// </summary>
        internal class HostWindow : Form
        {
            private const int WM_COPYDATA = 0x004A;

            /// <summary>
            /// Gets the window's handle
            /// </summary>
            public IntPtr Hwnd
            {
                get { return _Hwnd; }
                private set { _Hwnd = value; }
            }
            private IntPtr _Hwnd = IntPtr.Zero;

            public bool AllowClose = false;

            /// <summary>
            /// Handles all window events
            /// </summary>
            public delegate void UserMessageHandler(int Msg, IntPtr wParam, IntPtr lParam);
            private UserMessageHandler _UserMessageRecieved;

            /// <summary>
            /// Hanldes all copydata messages
            /// </summary>
            public delegate void CopyDataMessageHandler(IntPtr ID, string Message);
            private CopyDataMessageHandler _CopyDataMessageRecieved;

            /// <summary>
            /// Creates a new Listener instance
            /// </summary>
            public HostWindow()
            {
                // basic window code.
                FormBorderStyle = FormBorderStyle.None;
                Width = 1;
                Height = 1;
                StartPosition = FormStartPosition.Manual;
                Text = "";
                Left = -1000;
                Top = -1000;
                CreateControl();

                Hwnd = Handle;
                Win32.SetProp(Hwnd, "TaskbarDock::ShellInterface", (IntPtr)1);
            }

            protected override void OnFormClosing(FormClosingEventArgs e)
            {
                base.OnFormClosing(e);
            }
            protected override void OnVisibleChanged(EventArgs e)
            {
                if (Visible) Visible = false; // never show me. 
                base.OnVisibleChanged(e);
            }

            /// <summary>
            /// Fired when a window message is sent
            /// </summary>
            public event UserMessageHandler UserMessageRecieved
            {
                add { _UserMessageRecieved += value; }
                remove { _UserMessageRecieved -= value; }
            }

            /// <summary>
            /// Fired when a copydata message is sent
            /// </summary>
            public event CopyDataMessageHandler CopyDataMessageRecieved
            {
                add { _CopyDataMessageRecieved += value; }
                remove { _CopyDataMessageRecieved -= value; }
            }

            protected override void WndProc(ref Message m)
            {
                // to internal callbacks
                if (m.Msg >= Win32.WM_USER)
                {
                    if (_UserMessageRecieved != null) _UserMessageRecieved(m.Msg, m.WParam, m.LParam);
                }
                else if (m.Msg == WM_COPYDATA)
                {
                    Win32.COPYDATASTRUCT_WSTRING cdStruct = (Win32.COPYDATASTRUCT_WSTRING)m.GetLParam(typeof(Win32.COPYDATASTRUCT_WSTRING));
                    if (_CopyDataMessageRecieved != null) _CopyDataMessageRecieved(cdStruct.dwData, cdStruct.lpData);
                }

                base.WndProc(ref m);
            }
        }
    }
}
