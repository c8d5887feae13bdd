/*
 * Percent-escapes '+', '/' and '=', the Base64 symbols that are neither letters nor digits, and
 * leaves everything else as it is.
 */
using System;

namespace TaskbarDockUI.Services.Activation {
    public class ActivationHelp {
        public static string UrlEncode(string Url)
        {
            Url = Url.Replace("+", "%2B");
            Url = Url.Replace("/", "%2F");
            Url = Url.Replace("=", "%3D");
            return Url;
        }
    }
}
