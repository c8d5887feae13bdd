using System.Reflection;

namespace TaskbarDockUI.Services.Activation
{
    /// <summary>
    /// The integrity check of the running exe: its signature must verify.
    /// </summary>
    public static class CheckSign
    {
        private static bool? _Verified = null;
        public static bool Verified
        {
            get
            {
                if (_Verified == null)
                {
                    try { _Verified = WinTrust.VerifyEmbeddedSignature(Assembly.GetEntryAssembly().Location); }
                    catch { _Verified = false; }
                }
                return (bool)_Verified;
            }
        }
    }
}
