/*
 * Decides whether the application counts as activated and publishes that to TaskbarItem.IsReady.
 * UpdateIsReady reads a stored signature from the activation data file and checks it with a public
 * key against a string built from a flags digit and the machine SID. If that check fails, an early
 * install can still be marked ready while both the startup time and the current time fall before a
 * fixed cutoff. The static constructor gives DoActivationPrompt to TaskbarItem as its callback.
 * SaveVerificationCode writes a new signature, then re-runs the check with that grace path turned
 * off.
 */
using System;
using System.IO;
using System.Runtime.Remoting.Metadata.W3cXsd2001;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Threading;

namespace TaskbarDockUI.Services.Activation {
    public class Activation {
        /// <summary>
        /// Boxed bool cache, where null means not yet computed, so the install-date test runs at
        /// most once per process.
        /// </summary>
        private static object _IsBetaTester = null;
        /// <summary>
        /// Fixed when the type is initialized, so TreatUserSpecialAtStartup keeps its answer for
        /// the whole session while TreatUserSpecialRightNow can change.
        /// </summary>
        public static readonly DateTime DateAtStartup = DateTime.Now;
        public static bool GaveUserSpecialTreatmentOnce = false;
        public static bool GivingUserSpecialTreatment = false;
        public static readonly DateTime DateTreatBetaTestersSpecialUntil = new DateTime(2012, 3, 1);
        /// <summary>
        /// Re-entry guards, one per prompt, so a second call while a dialog is open returns at
        /// once; each prompt has its own flag, so one never blocks the other.
        /// </summary>
        private static bool IsDoingActivationPrompt = false;
        private static bool IsDoingActivationPrompt2 = false;
        /// <summary>
        /// Set only by SaveVerificationCode around its own UpdateIsReady call, so that call reports
        /// the signature alone.
        /// </summary>
        public static bool DisableBetaTesterSpecialTreatment = false;
        static Activation() {
            TaskbarDock.ShellIntegrationInterface.TaskbarItem._IsReadyDialog = DoActivationPrompt;
        }

        public static bool IsBetaTester {
            get {
                if (_IsBetaTester != null) return (bool)_IsBetaTester;
                // An unset install date (DateTime.MinValue) never counts, even though it is
                // earlier than the cutoff.
                _IsBetaTester = TaskbarDock.Settings.DateInstalled != DateTime.MinValue && TaskbarDock.Settings.DateInstalled < new DateTime(2012, 01, 01);
                return (bool)_IsBetaTester;
            }
        }
        public static bool TreatUserSpecialAtStartup {
            get {
                return TreatUserSpecial(DateAtStartup);
            }
        }
        public static bool TreatUserSpecialRightNow {
            get {
                return TreatUserSpecial(DateTime.Now);
            }
        }
        /// <summary>
        /// The comparison is strict, so a time exactly at the cutoff gets no special treatment.
        /// </summary>
        private static bool TreatUserSpecial(DateTime BasedOnThisTime) {
            return (IsBetaTester && BasedOnThisTime < DateTreatBetaTestersSpecialUntil);
        }
        public static void DoActivationPrompt() {
            if (IsDoingActivationPrompt) return;
            IsDoingActivationPrompt = true;
            using (var Dialog = new SerialNumberEntry()) Dialog.ShowDialog();
            IsDoingActivationPrompt = false;
        }
        public static void DoBetaTesterActivationPrompt() {
            if (IsDoingActivationPrompt2) return;
            IsDoingActivationPrompt2 = true;
            // The dialog is chosen by the current time, not the startup time.
            if(TreatUserSpecialRightNow)
                using (var Dialog = new EndOfBetaSoon()) Dialog.ShowDialog();
            else
                using (var Dialog = new EndOfBeta()) Dialog.ShowDialog();
            IsDoingActivationPrompt2 = false;
        }
        static event MethodInvoker IsReadyUpdated;
        static bool GotIsReady = false;
        /// <summary>
        /// The first read runs UpdateIsReady, and later reads return TaskbarItem.IsReady directly
        /// without checking the file again.
        /// </summary>
        public static bool IsReady {
            get {
                if (!GotIsReady) UpdateIsReady();
                return TaskbarDock.ShellIntegrationInterface.TaskbarItem.IsReady;
            }
        }
        public static void UpdateIsReady() {
            bool NewIsReady = VerifyVerificationCode();

            if (NewIsReady) {
                GivingUserSpecialTreatment = false;
            } else {
                if (IsBetaTester && !DisableBetaTesterSpecialTreatment) {
                    // Both times must be before the cutoff: a session started before it but
                    // updated after it loses the grace state.
                    if (TreatUserSpecialAtStartup && TreatUserSpecialRightNow) {
                        GaveUserSpecialTreatmentOnce = true;
                        GivingUserSpecialTreatment = true;
                        NewIsReady = true;
                    }
                }
            }

            // Listeners on IsReadyUpdated run only after the shared flag and GotIsReady are set,
            // so they read the new value.
            TaskbarDock.ShellIntegrationInterface.TaskbarItem.IsReady = NewIsReady;
            GotIsReady = true;
            if (IsReadyUpdated != null) IsReadyUpdated();
        }
        /// <summary>
        /// A missing or empty file returns false. Any exception is logged under "Verify" and also
        /// returns false.
        /// </summary>
        public static bool VerifyVerificationCode() {
            try {
                string SerialFile = TaskbarDock.Constants.Files.ActivationData;
                if (!File.Exists(SerialFile)) {
                    return false;
                }
                string Contents = File.ReadAllText(SerialFile);
                if (Contents == "") {
                    return false;
                }
                return VerifyVerificationCode(Contents);
            } catch (Exception ex) {
                TaskbarDock.Error.Log("Verify", ex);
            }
            return false;
        }
        public static void ClearActivationData() {
            try {
                if (File.Exists(TaskbarDock.Constants.Files.ActivationData)) File.Delete(TaskbarDock.Constants.Files.ActivationData);
            } catch { }
        }
        /// <summary>
        /// Creates the parent folder if it is missing, then writes the file. A return of true means
        /// the write succeeded, not that the signature is valid.
        /// </summary>
        public static bool SaveVerificationCode(string VerificationSignature) {
            try {
                string SerialFile = TaskbarDock.Constants.Files.ActivationData;
                DirectoryInfo Parent = new FileInfo(SerialFile).Directory;
                string ParentFolder = Parent.FullName;
                if (!Directory.Exists(ParentFolder)) Directory.CreateDirectory(ParentFolder);
                File.WriteAllText(SerialFile, VerificationSignature);
                DisableBetaTesterSpecialTreatment = true;
                UpdateIsReady();
                DisableBetaTesterSpecialTreatment = false;
                return true;
            } catch (Exception ex) {
                TaskbarDock.Error.Log("UnlockSaveError", ex);
            }
            return false;
        }
        public static bool VerifyVerificationCode(string VerificationSignature) {
            return VerifyVerificationCode(VerificationSignature, false);
        }
        public static bool VerifyVerificationCode(string VerificationSignature, bool ReportErrorsToLog) {
            try {
                // A whitespace-only signature is rejected. A null signature throws, and the catch
                // turns that into false.
                if (VerificationSignature.Trim() != "") {
                    if (WinTrust.MachineSID != "") {
                        // The signed message is the flag digit followed by the trimmed, uppercased
                        // machine SID, so SID " s-1-5-21-100" gives "1S-1-5-21-100".
                        int Flags = 1;
                        string SignedString = "";
                        SignedString += Flags;
                        SignedString += WinTrust.MachineSID.ToUpper().Trim();
                        return BinsWeb.Encryption.VerifyData(TaskbarDockUI.Services.Activation.Keys.Activation_PublicKey, SignedString, VerificationSignature);
                    }
                }
            } catch (Exception ex) {
                // Errors are logged only when the caller asks for it; by default the overload
                // fails silently.
                if (ReportErrorsToLog) TaskbarDock.Error.Log("Verify2", ex);
            }
            return false;
        }
    }
}
