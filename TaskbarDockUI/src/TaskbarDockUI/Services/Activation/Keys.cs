namespace TaskbarDockUI.Services.Activation
{
    /// <summary>
    /// Public key material of the activation service. Only the public half of the RSA key exists here.
    /// </summary>
    public static class Keys
    {
        public const string Activation_PublicKey = "<RSAKeyValue><Modulus>xWcLhBIfU/sezxa9bXvx0y/ayqy8rZJtFBrM3vG9ekZL/N0xrTVhishaw5cCxKodfuGgJu6pxiWlYuhfdLNGs0J+dFqIQ5jBzEZwA6xpDTKmnhcNGZz6FobU8kC8S1b0ZiPabkwy0nTdDtVMg7dVyIKcd5Rap3JByOH3BHfhlkc=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        public const int Activation_AsymKeySize = 1024;
        // 24 characters: BinsWeb.Encryption.EncryptDES uses it as a TripleDES key.
        public const string Activation_PublicSymetricalEncryptionKey_FirstPass = "Tb4Dk9Qe2Lm7Xc5Rv8Wp3Jh6";
    }
}
