using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TaskbarDockUI.Services.Activation
{
    /// <summary>
    /// Authenticode checks through wintrust.dll, and the machine's SID that unlock codes are bound to.
    /// </summary>
    public static class WinTrust
    {
        public enum WinVerifyTrustResult : uint
        {
            Success = 0,
            ProviderUnknown = 0x800B0001,
            ActionUnknown = 0x800B0002,
            SubjectFormUnknown = 0x800B0003,
            SubjectNotTrusted = 0x800B0004,
            FileNotSigned = 0x800B0100,
            SubjectExplicitlyDistrusted = 0x800B0111,
            CertChaningFailure = 0x800B010A,
            SignatureOrFileCorrupt = 0x80096010,
            SubjectCertExpired = 0x800B0101,
            SubjectCertificateRevoked = 0x800B010C,
            UntrustedRoot = 0x800B0109
        }

        private static WinVerifyTrustResult _LastWinTrustResult = WinVerifyTrustResult.SubjectNotTrusted;
        public static WinVerifyTrustResult LastWinTrustResult { get { return _LastWinTrustResult; } }

        /// <summary>
        /// Checks the signature of a file, with no user interface; the result is also kept in
        /// LastWinTrustResult.
        /// </summary>
        public static bool VerifyEmbeddedSignature(string FileName)
        {
            WINTRUST_FILE_INFO FileInfo = new WINTRUST_FILE_INFO();
            FileInfo.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            FileInfo.pcwszFilePath = FileName;
            IntPtr pFileInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            try
            {
                Marshal.StructureToPtr(FileInfo, pFileInfo, false);
                WINTRUST_DATA Data = new WINTRUST_DATA();
                Data.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
                Data.dwUIChoice = WTD_UI_NONE;
                Data.fdwRevocationChecks = WTD_REVOKE_NONE;
                Data.dwUnionChoice = WTD_CHOICE_FILE;
                Data.pFile = pFileInfo;
                Data.dwStateAction = 0;
                Guid Action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
                _LastWinTrustResult = (WinVerifyTrustResult)WinVerifyTrust((IntPtr)(-1), ref Action, ref Data);
            }
            finally
            {
                Marshal.FreeHGlobal(pFileInfo);
            }
            return _LastWinTrustResult == WinVerifyTrustResult.Success;
        }

        private static string _MachineSID = null;
        /// <summary>
        /// The SID of this computer's account domain, as S-1-5-21-...; empty when it can't be read.
        /// </summary>
        public static string MachineSID
        {
            get
            {
                if (_MachineSID != null) return _MachineSID;
                string Result = "";
                try
                {
                    byte[] Sid = new byte[256];
                    uint SidSize = (uint)Sid.Length;
                    StringBuilder Domain = new StringBuilder(256);
                    uint DomainSize = (uint)Domain.Capacity;
                    int Use;
                    if (LookupAccountName(null, Environment.MachineName, Sid, ref SidSize, Domain, ref DomainSize, out Use))
                    {
                        IntPtr StringSid;
                        if (ConvertSidToStringSid(Sid, out StringSid))
                        {
                            Result = Marshal.PtrToStringUni(StringSid);
                            LocalFree(StringSid);
                        }
                    }
                }
                catch { }
                _MachineSID = Result;
                return Result;
            }
        }

        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_CHOICE_FILE = 1;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public string pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern uint WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LookupAccountName(string lpSystemName, string lpAccountName, byte[] Sid, ref uint cbSid, StringBuilder ReferencedDomainName, ref uint cchReferencedDomainName, out int peUse);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ConvertSidToStringSid(byte[] pSID, out IntPtr ptrSid);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr hMem);
    }
}
