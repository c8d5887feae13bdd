/*
 * Records and reports unhandled failures for a WinForms process: InstallErrorHandling hooks the
 * AppDomain and UI-thread exception events, and each handler logs the exception through Log, asks
 * CrashShims whether a restart is wanted, and otherwise shows a one-time error box. Log builds a
 * LogMessage, echoes it to TraceLog and appends it to error.log under a monitor; TrimLog keeps
 * that file bounded. DoCrashRelaunch starts a new copy of the executable with an incremented
 * "/recovery_N" argument, turns off OS crash dialogs and kills the current process. SilenceErrors
 * and RestartAfterIgnoredCrash are process-wide switches that change how every handler ends.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using TaskbarDock;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;




#endregion

namespace TaskbarDock
{
    /// <summary>
    /// This class contains helper methods related to handling and Logging
    /// errors and exceptions.
    /// </summary>
    public static class Error
    {
        /// <summary>
        /// Both files live in the error data directory, so Log creates that directory before
        /// writing and ShowErrorDialog opens it for the user.
        /// </summary>
        public static string ErrorPath = Path.Combine(Constants.Directories.ErrorData, "error.log");
        public static string InstructionsTxt = Path.Combine(Constants.Directories.ErrorData, "instructions.txt");
        /// <summary>
        /// Set once by SilenceErrors and never cleared; when true, each crash handler kills the
        /// process after the error box instead of letting it continue.
        /// </summary>
        private static bool ErrorsSilenced = false;

        /// <summary>
        /// Flags for SetErrorMode; InvokeExceptionDialogSquashing ORs three of them into the
        /// current mode.
        /// </summary>
        private const uint SEM_FAILCRITICALERRORS = 1;
        private const uint SEM_NOALIGNMENTFAULTEXCEPT = 4;
        private const uint SEM_NOGPFAULTERRORBOX = 2;
        private const uint SEM_NOOPENFILEERRORBOX = 32768; 
        internal const uint MB_ICONASTERISK = 64;
        internal const uint MB_ICONERROR = 16;
        internal const uint MB_ICONEXCLAMATION = 48;
        internal const uint MB_ICONHAND = 16;
        internal const uint MB_ICONINFORMATION = 64;
        internal const uint MB_ICONQUESTION = 32;
        internal const uint MB_ICONWARNING = 48;
        internal const uint MB_OK = 0;
        internal const uint MB_OKCANCEL = 1;
        internal const uint MB_SETFOREGROUND = 65536;
        internal const uint MB_YESNO = 4;
        internal const uint MB_YESNOCANCEL = 3;
        [DllImport("kernel32.dll")]
        internal static extern uint SetErrorMode(uint newMode);

        public static string VersionString = "";

        #region Initialize Error Handling

        /// <summary>
        /// Kept in a static field so the delegate handed to native code stays reachable for the
        /// life of the process and is not garbage-collected.
        /// </summary>
        private static RenvaVex.Common.Win32.UnhandledExceptionFilter filter = null;

        /// <summary>
        /// Call this method as early as possible. Preferably in the Program.Main method.
        /// </summary>
        public static void InstallErrorHandling(string VersionString)
        {
            // Stored before the debugger check so log entries carry the version even when no
            // handlers are installed.
            Error.VersionString = VersionString;
            if (Debugger.IsAttached)
                return;

            #region Install Event Handlers

            // Add the event handler for handling non-UI thread exceptions to the event. 
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);


            // UI-thread exceptions reach this handler only because the next line switches WinForms
            // to CatchException mode; that call has to run before the first window is created or
            // WinForms throws.
            Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);

            Application.SetUnhandledExceptionMode(System.Windows.Forms.UnhandledExceptionMode.CatchException);

            #endregion // Install Event Handlers
        }//End InstallErrorHandling() 

        #endregion

        public static void TrimLog()
        {
            try
            {
                // Threshold is 10 MB (10 × 1048576 = 10485760 bytes); once reached, only the
                // newest 4000 lines are kept. For a 12 MB log of 50,000 lines, the first 46,000
                // are removed. A file over 10 MB with 4000 lines or fewer is left unchanged.
                int MaxLogSize = 10;//10mb
                int MinLogSize = 4000;//lines

                if (!File.Exists(ErrorPath))
                    return;
                FileInfo ErrorInfo = new FileInfo(ErrorPath);

                if (ErrorInfo.Length < 1048576 * MaxLogSize)
                    return;

                List<string> lines = new List<string>(File.ReadAllLines(ErrorPath));
                if (lines.Count > MinLogSize)
                {
                    int NumberOfLinesToKeep = lines.Count - MinLogSize;
                    lines.RemoveRange(0, NumberOfLinesToKeep);
                    File.WriteAllLines(ErrorPath, lines.ToArray(), Encoding.UTF8); //UTF-8, as Log appends with, because the file may contain unicode chars
                }
            }
            catch (Exception ex)
            {
                TaskbarDock.TraceLog.WriteLine("Unable to trunk file: " + ErrorPath + " - " + ex.Message);
            }
        }


        public static void SilenceErrors()
        {
            ErrorsSilenced = true;
        }


        #region Handle UI Exception

        /// <summary>
        /// Handles exceptions from any thread; the outer catch keeps the handler itself from
        /// throwing. The process is killed when the runtime reports it is terminating anyway, or
        /// when errors are silenced.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                Log("Program Error", "UNHANDLED EXCEPTION", (Exception)e.ExceptionObject);
                ShowErrorDialog((Exception)e.ExceptionObject);
                if (e.IsTerminating || ErrorsSilenced)
                    Process.GetCurrentProcess().Kill();
            }
            catch { }
        }//End CurrentDomain_UnhandledException() 



        /// <summary>
        /// The exception is logged before the ThreadAbortException check, so aborted threads still
        /// leave a log entry but get no dialog or restart.
        /// </summary>
        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            Log("Program Error", "UNHANDLED EXCEPTION", e.Exception);

            if (e.Exception is System.Threading.ThreadAbortException)
                return;//assume it was programatically triggered

            #region Shim Handling
            try
            {
                // A restart verdict only relaunches when RestartAfterIgnoredCrash is set; either
                // way the method returns here, so no error box is shown for that exception.
                if (CrashShims.DetectShimmedCrash(e.Exception) == CrashShims.CrashBehavior.ReStart)
                {
                    DoCrashRelaunch();
                    return;
                }
            }
            catch (Exception ex)
            {
                Error.Log("Program Error", "Error detecting shim", ex);
            }
            #endregion


            ShowErrorDialog(e.Exception);
            if (ErrorsSilenced)
                Process.GetCurrentProcess().Kill();
        }//End Application_ThreadException() 


        /// <summary>
        /// Same sequence as the UI-thread handler, but when errors are silenced it also suppresses
        /// OS crash dialogs before killing the process.
        /// </summary>
        private static void HandleCrashingException(Exception e)
        {

            Log("Program Error", "UNHANDLED EXCEPTION", e);

            #region Shim Handling
            try
            {
                if (CrashShims.DetectShimmedCrash(e) == CrashShims.CrashBehavior.ReStart)
                {
                    DoCrashRelaunch();
                    return;
                }
            }
            catch (Exception ex)
            {
                Error.Log("Program Error", "Error detecting shim", ex);
            }
            #endregion

            Error.ShowErrorDialog(e);
            if (Error.ErrorsSilenced)
            {
                InvokeExceptionDialogSquashing();
                Process.GetCurrentProcess().Kill();
            }
        }//End HandleCrashingException()

        private static void InvokeExceptionDialogSquashing()
        {
            // SetErrorMode(0) returns the previous mode, so the outer call restores those bits and
            // adds the three flags rather than replacing the mode.
            SetErrorMode(SetErrorMode(0) | SEM_FAILCRITICALERRORS | SEM_NOGPFAULTERRORBOX | SEM_NOOPENFILEERRORBOX);
            // Installed at most once per process; the filter answers every native unhandled
            // exception with "execute handler", so no Windows crash dialog appears.
            if (filter == null)
            {
                filter = new RenvaVex.Common.Win32.UnhandledExceptionFilter(MyUnhandledExceptionFilter);
                RenvaVex.Common.Win32.SetUnhandledExceptionFilter(filter);
            }//End if()
        }

        #endregion // Handle UI Exception

        public static int MyUnhandledExceptionFilter(IntPtr pExceptionInfo)
        {
            //EXCEPTION_EXECUTE_HANDLER == 1, so just return this every time
            //We don't care since we are suppressing the dialog box anyway
            return 1;//EXCEPTION_EXECUTE_HANDLER;
        }//End MyUnhandledExceptionFilter() 

        /// <summary>
        /// The lock keeps concurrent callers waiting while the modal box is open, and the flag
        /// makes only the first caller per process show the box and open the error directory.
        /// </summary>
        static object MessageBoxLock = new object();
        static bool ShowedErrorDialog = false;

        public static void ShowErrorDialog(Exception e)
        {

            lock (MessageBoxLock)//wait for boxes to go away
            {
                if (!ShowedErrorDialog)
                {
                    ShowedErrorDialog = true;
                    System.Windows.Forms.MessageBox.Show("Bins has encountered an error. Please forward the debug log to the developer (support@vendor.example). Thank you", "Bins", MessageBoxButtons.OK, MessageBoxIcon.Error);

                    //open the error dir
                    try
                    {
                        if (Directory.Exists(Constants.Directories.ErrorData))
                            System.Diagnostics.Process.Start(Constants.Directories.ErrorData);
                    }
                    catch { }
                }
            }//End lock

        }//End ShowErrorDialog() 

        public static void RunWithErrorLogging(System.Threading.ThreadStart Method)
        {
            RunWithErrorLogging_Internal(Method, null);
        }

        public static void RunWithErrorLogging(System.Threading.ParameterizedThreadStart Method, object Param)
        {
            RunWithErrorLogging_Internal(Method, Param);
        }

        /// <summary>
        /// With a debugger attached the delegate runs without a catch, so the debugger stops at the
        /// throw site. Otherwise the exception is logged and checked against CrashShims, then
        /// rethrown with throw; to keep its stack trace. When a restart is requested the method
        /// returns instead of rethrowing, even if RestartAfterIgnoredCrash is false.
        /// </summary>
        private static void RunWithErrorLogging_Internal(object Method, object Param)
        {
            if (Debugger.IsAttached)
            {
                if (Method is System.Threading.ThreadStart)
                    ((System.Threading.ThreadStart)Method).Invoke();
                if (Method is System.Threading.ParameterizedThreadStart)
                    ((System.Threading.ParameterizedThreadStart)Method).Invoke(Param);
            }
            else
            {
                try
                {
                    if (Method is System.Threading.ThreadStart)
                        ((System.Threading.ThreadStart)Method).Invoke();
                    if (Method is System.Threading.ParameterizedThreadStart)
                        ((System.Threading.ParameterizedThreadStart)Method).Invoke(Param);
                }
                catch (Exception ex)
                {
                    string Context = "";
                    if (Context == "") Context = "Generic";
                    Log(Context, "UNHANDLED EXCEPTION", ex);

                    #region Shim Handling
                    try
                    {
                        if (CrashShims.DetectShimmedCrash(ex) == CrashShims.CrashBehavior.ReStart)
                        {
                            DoCrashRelaunch();
                            return;
                        }
                    }
                    catch (Exception shimEx)
                    {
                        Error.Log("Program Error", "Error detecting shim", shimEx);
                    }
                    #endregion

                    throw;
                }
            }
        }


        public static readonly string RECOVERYSTRING = "/recovery_";
        public static bool RestartAfterIgnoredCrash = false;//do not recover by default
        public static readonly int MaxRecoverableCrashes = 8;
        public static string RelaunchArgs = "";
        public static MethodInvoker RelaunchHideTrayIcon = null;
        /// <summary>
        /// Reads the number after the recovery marker in RelaunchArgs. For "-x /recovery_3" it
        /// returns 3; with no marker or an unparsable suffix, TryParse leaves 0.
        /// </summary>
        public static int GetCurrentCrashRelaunchedCount()
        {
            string ExecutableArgs = Error.RelaunchArgs;
            int currentRecoverDepth = 0;
            if (ExecutableArgs.Contains(RECOVERYSTRING))
                int.TryParse(ExecutableArgs.Substring(ExecutableArgs.IndexOf(RECOVERYSTRING) + RECOVERYSTRING.Length), out currentRecoverDepth);
            return currentRecoverDepth;
        }
        /// <summary>
        /// Does nothing unless RestartAfterIgnoredCrash is set. Example: RelaunchArgs "-x
        /// /recovery_3" is cut to "-x ", the depth becomes 4, and the child starts with "-x
        /// /recovery_4".
        /// </summary>
        private static void DoCrashRelaunch()
        {
            if (!Error.RestartAfterIgnoredCrash)
                return;

            //reboot the process except do not re-shim if that is what broke us
            string ExecutableArgs = Error.RelaunchArgs;

            //normally we won't have the arg, but respect it if it exists
            int currentRecoverDepth = GetCurrentCrashRelaunchedCount();

            // Everything from the marker onward is dropped, so only one recovery argument is
            // passed on.
            if (ExecutableArgs.Contains(RECOVERYSTRING))
                ExecutableArgs = ExecutableArgs.Substring(0, ExecutableArgs.IndexOf(RECOVERYSTRING));

            currentRecoverDepth++;

            ExecutableArgs += " " + RECOVERYSTRING + currentRecoverDepth;


            //let all the UI stuff wind down and clean itself up - it is highly likely it's internal state is broken
            if (RelaunchHideTrayIcon != null)
                RelaunchHideTrayIcon.Invoke();

            // The child is started before this process disables crash dialogs and kills itself, so
            // the current process never returns from this method.
            Process.Start(Application.ExecutablePath, ExecutableArgs);

            InvokeExceptionDialogSquashing();
            System.Threading.Thread.Sleep(100);

            #region Set a flag so this state can be detected by any process access it
            // A global atom outlives this process, so other processes can look it up by name to
            // see that a crash recovery happened.
            RenvaVex.Common.Win32.GlobalAddAtom("TaskbarDock::InCrashRecovery");

            #endregion

            Process.GetCurrentProcess().Kill();
        }//End DoCrashRelaunch()

        /// <summary>
        /// Each step has its own empty catch, so a failed write still tries to open an older
        /// instructions file, and neither failure reaches the caller.
        /// </summary>
        public static void WriteAndOpenCrashInstructions()
        {
            try
            {
                File.WriteAllText(InstructionsTxt, "Please email the following to support@vendor.example\r\n\r\n" +
                    "-A description of the problem you are experiencing\r\n" +
                    "-A copy of your \"error.log\" file from Bins' error directory\r\n" +
                    "-A copy of \"crash.dat\" / \"crashUI.dat\", if present\r\n\r\n" +
                    "Thank you for your help improving Bins!");
            }
            catch { }
            try
            {
                if (File.Exists(InstructionsTxt))
                    Process.Start(InstructionsTxt);
            }
            catch { }
        }



        #region Log

        /// <summary>
        /// Each shorter overload fills in defaults ("General" context, empty message or null
        /// exception) and ends in the four-argument Log writing to ErrorPath.
        /// </summary>
        public static void Log(string message)
        {
            Log("General", message, null);
        }//End Log() 

        public static void Log(string context, string message)
        {
            Log(context, message, null);
        }//End Log() 

        public static void Log(string context, Exception ex)
        {
            Log(context, string.Empty, ex);
        }//End Log() 



        public static void Log(string context, string message, Exception ex)
        {
            Log(context, message, ex, ErrorPath);
        }

        public static void Log(string context, string message, Exception ex, string PathOfLog)
        {
            LogMessage lm = new LogMessage(context, message, ex);

            try
            {
                // The fixed error directory and the target file's own directory are both created,
                // because PathOfLog may point elsewhere; failures here are ignored and surface, if
                // at all, as write errors below.
                string dir = new FileInfo(PathOfLog).DirectoryName;
                if (!Directory.Exists(Constants.Directories.ErrorData))
                    Directory.CreateDirectory(Constants.Directories.ErrorData);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
            }
            catch { }

            try
            {
                TraceLog.WriteLine(lm.ToString() + "\n");
                TextWriter tw;
                bool locked = false;
                try
                {
                    // The lock is always taken on ErrorPath, whatever PathOfLog is, and released
                    // only if it was actually acquired.
                    Monitor.Enter(ErrorPath, ref locked);
                    // File.AppendText opens the file in UTF-8, the same encoding TrimLog uses when
                    // it rewrites the log.
                    tw = TextWriter.Synchronized(File.AppendText(PathOfLog));
                    try
                    {
                        tw.WriteLine(lm.ToString());
                    }
                    finally
                    {
                        if (tw != null)
                            tw.Dispose();

                    }
                }
                finally
                {
                    if (locked)
                        Monitor.Exit(ErrorPath);
                }
            }
            catch (IOException ex2)
            {
                // Write failures go only to the console, so logging never throws back into a crash
                // handler.
                Console.WriteLine(ex2.Message);
            }
            catch (Exception e)
            {
                Console.WriteLine("Problem writing to error log: " + e.Message);
                Console.WriteLine(lm.ToString());
            }
        }//End Log() 

        public static void LogSpecial(string filename, string message)
        {
            try
            {
                // CRLF is turned into LF first so that existing CRLF pairs do not become CR CR LF;
                // "a\nb\r\nc" becomes "a\r\nb\r\nc".
                message = message.Replace("\r\n", "\n").Replace("\n", "\r\n");
                string filePath = Path.Combine(Constants.Directories.BinnyAppData, filename);
                File.AppendAllText(filePath, message + "\r\n");
            }
            catch (Exception e)
            {
                Console.WriteLine("Secondary log writing failed (" + e.Message + ") " + message);
            }
        }

        #endregion
    }//End Class Error


    /// <summary>
    /// One log entry; null or empty constructor arguments leave the defaults below (empty strings,
    /// null exception).
    /// </summary>
    class LogMessage
    {
        internal LogMessage(string strContext, string strMessage, Exception eException)
        {
            if (!string.IsNullOrEmpty(strContext))
                Context = strContext;
            if (!string.IsNullOrEmpty(strMessage))
                Message = strMessage;
            if (eException != null)
                Exception = eException;
        }//End Constructor 


        public Exception Exception
        {
            get { return _eException; }
            set { _eException = value; }
        }//End Property Exception 

        public string Context
        {
            get { return _strContext; }
            set { _strContext = value; }
        }//End ContextProperty 

        public string Message
        {
            get { return _strMessage; }
            set { _strMessage = value; }
        }//End Message 

        /// <summary>
        /// Output begins with a blank line and a timestamped header, so appended entries are
        /// visually separated. Context, message and version lines are always present; exception,
        /// inner-exception and stack-trace lines appear only when those values are non-null.
        /// </summary>
        public override string ToString()
        {

            StringBuilder sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine(string.Format("-- [{0}] ----------------------------------------------------", DateTime.Now));
            sb.AppendLine(string.Format("Context:\t{0}", this.CommonizeNewLines(Context)));
            sb.AppendLine(string.Format("Message:\t{0}", this.CommonizeNewLines(Message)));
            sb.AppendLine(string.Format("Version #:\t{0}", Error.VersionString));
            if (Exception != null)
                sb.AppendLine(string.Format("Exception:\t{0}", this.CommonizeNewLines(Exception.Message)));
            if (Exception != null && Exception.InnerException != null)
                sb.AppendLine(string.Format("Inner Exception:\t{0}", this.CommonizeNewLines(Exception.InnerException.Message)));
            if (Exception != null)
            {
                if (Exception.StackTrace != null)
                {
                    sb.AppendLine("Stack Trace:");
                    sb.AppendLine(this.CommonizeNewLines(Exception.StackTrace));
                }
                if (Exception.InnerException != null)
                {
                    sb.AppendLine("Stack Trace (inner):");
                    sb.AppendLine(this.CommonizeNewLines(Exception.InnerException.StackTrace));
                }
            }
            return sb.ToString();
        }//End ToString() 

        /// <summary>
        /// Returns "" for null or empty input, so a missing stack trace or message still formats,
        /// and all line breaks become CRLF.
        /// </summary>
        private string CommonizeNewLines(string strInput)
        {
            if (!string.IsNullOrEmpty(strInput))
                return (strInput.Replace("\r\n", "\n")).Replace("\n", "\r\n");
            return "";
        }//End CommonizeNewLines() 

        private Exception _eException = null;
        private string _strContext = string.Empty;
        private string _strMessage = string.Empty;
    }//EndClass 
}
