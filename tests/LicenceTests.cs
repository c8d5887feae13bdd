using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using TaskbarDockUI.Services;
using TaskbarDockUI.Services.Activation;
using Xunit;

public class LicenceTests
{
    // 16 hex digits whose last two are the checksum of the first 14 (sum of the characters mod 255).
    const string WellFormedSerial = "ABCD-EF01-2345-6734";

    /// <summary>
    /// Runs Run while a timer hands each dialog it opens, once, to Answer; message boxes are
    /// closed and kept as "caption: text", which are returned.
    /// </summary>
    static List<string> Answered(Action Run, Action<Form> Answer)
    {
        var Seen = new List<Form>();
        var Messages = new List<string>();
        using (var Tick = new System.Windows.Forms.Timer { Interval = 100 })
        {
            Tick.Tick += delegate
            {
                foreach (Form Open in Application.OpenForms.Cast<Form>().Where(Open => Open.Visible && !Seen.Contains(Open)).ToList())
                {
                    Seen.Add(Open);
                    // Mono's message box keeps its text in this field.
                    FieldInfo Text = Open.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (Text != null) Messages.Add(Open.Text + ": " + Text.GetValue(Open));
                    Open.BeginInvoke(new MethodInvoker(() => { if (Text != null) Open.Close(); else Answer(Open); }));
                }
            };
            Tick.Start();
            Run();
        }
        // Undisposed dialogs would be disposed by the finalizer, which Mono's forms do not survive.
        foreach (Form Open in Seen) Open.Dispose();
        return Messages;
    }

    static void WaitFor(Func<bool> Done)
    {
        DateTime Until = DateTime.Now.AddSeconds(60);
        while (!Done() && DateTime.Now < Until)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    static void Enter(Form Dialog, string Box, string Text)
    {
        Dialog.Controls[Box].Text = Text;
        ((Button)Dialog.Controls["ActivateBtn"]).PerformClick();
    }

    static int FreePort()
    {
        var Probe = new TcpListener(IPAddress.Loopback, 0);
        Probe.Start();
        int Port = ((IPEndPoint)Probe.LocalEndpoint).Port;
        Probe.Stop();
        return Port;
    }

    /// <summary>
    /// Runs the unlock dialog as the program reaches the vendor's server: through http_proxy.
    /// </summary>
    static List<string> UnlockDialogThroughProxy(int Port, Action<Form> Answer)
    {
        string Before = Environment.GetEnvironmentVariable("http_proxy");
        Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + Port);
        try
        {
            return Answered(() => new SerialNumberEntry().ShowDialog(), Answer);
        }
        finally
        {
            Environment.SetEnvironmentVariable("http_proxy", Before);
        }
    }

    [Fact]
    public void TrayUnlockItemOpensTheUnlockDialogWhileNotReady()
    {
        TaskbarDock.ShellIntegration.Listener.Start();
        using (var Tray = new TrayIcon())
        {
            var Icon = (NotifyIcon)typeof(TrayIcon).GetField("SystrayIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Tray);
            MenuItem Unlock = Icon.ContextMenu.MenuItems.Cast<MenuItem>().Single(Item => Item.Text == "Unlock this copy of Bins");
            var Shown = new List<string>();
            Answered(Unlock.PerformClick, Open => { Shown.Add(Open.Name); Open.Close(); });
            Assert.Equal(new[] { "SerialNumberEntry" }, Shown);
            Icon.Dispose();
        }
    }

    [Fact]
    public void BetaReminderAfterTheBetaOpensTheUnlockDialog()
    {
        var Shown = new List<string>();
        Answered(Activation.DoBetaTesterActivationPrompt, Open =>
        {
            Shown.Add(Open.Name);
            if (Open is EndOfBeta) ((Button)Open.Controls["UnlockBtn"]).PerformClick();
            else Open.Close();
        });
        Assert.Equal(new[] { "EndOfBeta", "SerialNumberEntry" }, Shown);
    }

    [Fact]
    public void SerialIsCheckedNormalisedAndSentAndTheServersRefusalIsShown()
    {
        int Port = FreePort();
        string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/activation/bin/Release/net48/ActivationServer.exe");
        var Server = Process.Start(new ProcessStartInfo("mono", "\"" + Exe + "\" " + Port) { UseShellExecute = false, RedirectStandardOutput = true });
        var Requests = new List<string>();
        Server.OutputDataReceived += (s, e) => { if (e.Data != null) lock (Requests) Requests.Add(e.Data); };
        Server.BeginOutputReadLine();
        WaitFor(() => { try { new TcpClient("127.0.0.1", Port).Close(); return true; } catch (SocketException) { return false; } });
        List<string> Messages;
        try
        {
            Messages = UnlockDialogThroughProxy(Port, Entry =>
            {
                Enter(Entry, "SerialNumberBox", "");
                Enter(Entry, "SerialNumberBox", "abcd.ef01_2345");
                Enter(Entry, "SerialNumberBox", "ABCD-EF01-2345-6735");
                Enter(Entry, "SerialNumberBox", "abcd.efoi_2345,6734");
                WaitFor(() => Entry.Controls["ActivateBtn"].Enabled);
                Entry.Close();
            });
        }
        finally
        {
            Server.Kill();
            Server.WaitForExit();
        }
        string Invalid = "Bins Setup: The code you entered is not valid.\n\nPlease double check your entry and try again. If you need assistance, please contact us at support@vendor.example";
        Assert.Equal(new[]
        {
            "Bins Setup: Please enter your code to continue.\n\nThis number was sent to you via email when purchasing Bins.",
            Invalid,
            Invalid,
            "Bins: The activation server did not accept this code. If you need assistance, please contact us at support@vendor.example",
        }, Messages);
        string Request = Assert.Single(Requests);
        Assert.StartsWith("GET http://activation.vendor.example/activation/IsUnlockCodeOK.aspx?sn=", Request);
        string Serial = Uri.UnescapeDataString(Request.Split('=', '&')[1]);
        Assert.Equal(WellFormedSerial, BinsWeb.Encryption.DecryptDES(Serial, TaskbarDockUI.Services.Activation.Keys.Activation_PublicSymetricalEncryptionKey_FirstPass));
    }

    [Fact]
    public void WithoutAnAnswerTheOfflineDialogShowsTheAddressAndRejectsAnUnlockCodeNotSignedByTheVendor()
    {
        string Payload = "1" + WinTrust.MachineSID.ToUpper().Trim();
        string UnlockCode;
        using (var Other = new RSACryptoServiceProvider(1024))
            UnlockCode = BinsWeb.Encryption.SignData(Other.ToXmlString(true), Payload);
        string Address = null;
        List<string> Messages = UnlockDialogThroughProxy(FreePort(), Open =>
        {
            if (Open is CompleteOfflineActivation)
            {
                Address = Open.Controls["AddressBox"].Text;
                Enter(Open, "UnlockCodeBox", UnlockCode);
                Open.Close();
                return;
            }
            Enter(Open, "SerialNumberBox", WellFormedSerial);
            WaitFor(() => Address != null && Open.Controls["ActivateBtn"].Enabled);
            Open.Close();
        });
        Assert.StartsWith("http://activation.vendor.example/activation/IsUnlockCodeOK.aspx?sn=", Address);
        Assert.EndsWith("&mode=ui", Address);
        Assert.Equal(new[] { "Bins Setup: The unlock code you entered is not valid.\n\nPlease double check your entry and try again. If you need assistance, please contact us at support@vendor.example" }, Messages);
        Assert.False(File.Exists(TaskbarDock.Constants.Files.ActivationData));
        Assert.False(Activation.IsReady);
    }
}
