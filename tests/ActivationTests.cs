using System.Security.Cryptography;
using TaskbarDockUI.Services.Activation;
using Xunit;

public class ActivationTests
{
    [Fact]
    public void UnlockCodeSignedByAnyOtherKeyIsRejected()
    {
        string Payload = "1S-1-5-21-1111-2222-3333";
        using (var Other = new RSACryptoServiceProvider(1024))
        {
            string Signature = BinsWeb.Encryption.SignData(Other.ToXmlString(true), Payload);
            // The signature itself is sound: it verifies against the key that made it.
            Assert.True(BinsWeb.Encryption.VerifyData(Other.ToXmlString(false), Payload, Signature));
            Assert.False(BinsWeb.Encryption.VerifyData(Keys.Activation_PublicKey, Payload, Signature));
        }
        Assert.False(Activation.VerifyVerificationCode("bWFkZSB1cA=="));
        Assert.False(Activation.VerifyVerificationCode(""));
    }
}
