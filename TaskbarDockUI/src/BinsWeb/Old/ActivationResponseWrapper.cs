/*
 * Pairs two strings, a response payload and its signature, both starting empty rather than null.
 */
namespace BinsWeb.Old
{
    public class ActivationResponseWrapper
    {
        private string _ResponseData = "";
        public string ResponseData { get { return _ResponseData; } set { _ResponseData = value; } }
        
        private string _ResponseSig = "";
        public string ResponseSig { get { return _ResponseSig; } set { _ResponseSig = value; } }
    }
}
