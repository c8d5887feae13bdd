/*
 * Offers string-in, string-out crypto helpers: a letter-shifting hash, RSA signing and verifying
 * with SHA1, chunked RSA encryption whose Base64 blocks the matching decryptor splits apart,
 * decryption through RSAEncryptionLib, and Triple DES in ECB mode with PKCS7 padding. The methods
 * share no state. Each builds a fresh provider from the key passed in. EncryptRSA and the
 * size-based DecryptRSA must get the same key size, because both derive block lengths from it.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Security.Cryptography;

namespace BinsWeb
{
    public static class Encryption
    {
        public enum RSAKeyType { Private, Public }

        #region Server Hashing
        /// <summary>
        /// Shifts each ASCII letter back by amt mod 26, keeping case, and copies other characters
        /// unchanged. amt then becomes amt*3+11, kept below 201326592, so the shift varies by
        /// position. Example: amt 1 turns "Bo" into "Aa", since amt becomes 14 for the 'o'.
        /// </summary>
        public static string HashEx(string szString, uint amt)
        { // lmao ugly hashing
            StringBuilder retStr = new StringBuilder((szString.Length + 1));
            for(int i = 0; i < szString.Length; i++)  {
                uint uUsing = amt % 26;
                // Adding 26 - shift instead of subtracting keeps the sum non-negative before the
                // modulo.
                uint uUsingA = 26 - uUsing;
                if ((szString[i] >= 'A') && (szString[i] <= 'Z'))
                    retStr.Append((char)((szString[i] + uUsingA - 'A') % 26 + 'A'));
                else if ((szString[i] >= 'a') && (szString[i] <= 'z'))
                    retStr.Append((char)((szString[i] + uUsingA - 'a') % 26 + 'a'));
                else
                    retStr.Append(szString[i]);

                amt *= 3;
                amt += 11;
                while (amt >= 201326592)
                    amt -= 201326592;
            }
            return retStr.ToString();
        }
        #endregion

        #region RSA, public key digial signatures

        // Information: http://msdn2.microsoft.com/en-us/library/system.security.cryptography.rsacryptoserviceprovider.aspx
        public static string SignData(string PrivateKey, string Data)
        {
            // Loads the private key from XML, signs the ASCII bytes of Data with SHA1 and returns
            // Base64. The ASCII encoder turns non-ASCII characters into '?' before signing.
            RSACryptoServiceProvider rsaCrypto = new RSACryptoServiceProvider();
            rsaCrypto.FromXmlString(PrivateKey);
            return Convert.ToBase64String(rsaCrypto.SignData(Encoding.ASCII.GetBytes(Data), CryptoConfig.MapNameToOID("SHA1")));
        }
        /// <summary>
        /// Data must be the exact string that was signed. Signature must be valid Base64, or the
        /// call throws instead of returning false.
        /// </summary>
        public static bool VerifyData(string PublicKey, string Data, string Signature)
        {
            RSACryptoServiceProvider rsaCrypto = new RSACryptoServiceProvider();
            rsaCrypto.FromXmlString(PublicKey);
            return rsaCrypto.VerifyData(Encoding.ASCII.GetBytes(Data), CryptoConfig.MapNameToOID("SHA1"), Convert.FromBase64String(Signature));
        }

        /// <summary>
        /// Encrypts the UTF32 bytes in chunks of at most keySize - 42 bytes with OAEP padding, and
        /// appends each keySize-byte result reversed and Base64-encoded. With a 1024-bit key, each
        /// 128-byte block carries 86 bytes, so 30 characters (120 bytes) take two blocks.
        /// </summary>
        public static string EncryptRSA(string inputString, string xmlString, int dwKeySize)
        {
            RSACryptoServiceProvider RSAprov = new RSACryptoServiceProvider(dwKeySize);
            RSAprov.FromXmlString(xmlString);

            // keySize is in bytes. The 42 bytes taken off below are the OAEP overhead with SHA1:
            // two 20-byte hashes plus two.
            int keySize = dwKeySize / 8;
            byte[] bytes = Encoding.UTF32.GetBytes(inputString);

            //The hash function in use by the .NET RSACryptoServiceProvider here is SHA1
            int maxLength = keySize - 42;

            int dataLength = bytes.Length;
            int iterations = dataLength / maxLength;

            StringBuilder stringBuilder = new StringBuilder();
            // Runs iterations + 1 passes to cover a partial last chunk. When the length is an
            // exact multiple of maxLength, the last pass encrypts an empty chunk, which still adds
            // a block.
            for (int i = 0; i <= iterations; i++)
            {
                byte[] tempBytes = new Byte[(dataLength - maxLength * i > maxLength) ? maxLength : dataLength - maxLength * i];
                Buffer.BlockCopy(bytes, maxLength * i, tempBytes, 0, tempBytes.Length);
                byte[] encryptedBytes = RSAprov.Encrypt(tempBytes, true);
                //Be aware the RSACryptoServiceProvider reverses the order of encrypted bytes after encryption and before decryption.
                Array.Reverse(encryptedBytes);
                //Why convert to base 64?
                //Because it is the largest power-of-two base printable using only ASCII characters
                stringBuilder.Append(Convert.ToBase64String(encryptedBytes));
            }
            return stringBuilder.ToString();
        }
        /// <summary>
        /// Undoes EncryptRSA: it cuts the input into fixed-length Base64 blocks, reverses each
        /// block's bytes, decrypts them with OAEP, and decodes the joined bytes as UTF32.
        /// </summary>
        public static string DecryptRSA(string inputString, string xmlString, int dwKeySize)
        {
            RSACryptoServiceProvider RSAprov = new RSACryptoServiceProvider(dwKeySize);
            RSAprov.FromXmlString(xmlString);

            // Gives the Base64 length of one block, rounded up to whole 4-character groups. For
            // example, 128 bytes make 42 groups plus one padded group, so 172 characters.
            int base64BlockSize = ((dwKeySize / 8) % 3 != 0) ?
              (((dwKeySize / 8) / 3) * 4) + 4 : ((dwKeySize / 8) / 3) * 4;
            // Characters past the last whole block are ignored.
            int iterations = inputString.Length / base64BlockSize;

            ArrayList arrayList = new ArrayList();
            for (int i = 0; i < iterations; i++)
            {
                byte[] encryptedBytes = Convert.FromBase64String(inputString.Substring(base64BlockSize * i, base64BlockSize));
                //Be aware the RSACryptoServiceProvider reverses the order of encrypted bytes after encryption and before decryption.
                Array.Reverse(encryptedBytes);
                arrayList.AddRange(RSAprov.Decrypt(encryptedBytes, true));
            }
            return Encoding.UTF32.GetString(arrayList.ToArray(Type.GetType("System.Byte")) as byte[]);
        }
        /// <summary>
        /// Loads KeyXML as a private or public key according to KeyType, decrypts the Base64 input
        /// with the matching call, and reads the result as UTF8. Any exception returns an empty
        /// string.
        /// </summary>
        public static string DecryptRSA(string EncryptedString, string KeyXML, RSAKeyType KeyType)
        {
            try
            {
                using (RSAEncryptionLib.RSAEncryption rsa = new RSAEncryptionLib.RSAEncryption())
                {
                    if (KeyType == Encryption.RSAKeyType.Private)
                        rsa.LoadPrivateFromXml(KeyXML);
                    else
                        rsa.LoadPublicFromXml(KeyXML);

                    if (KeyType == Encryption.RSAKeyType.Private)
                        return UTF8Encoding.UTF8.GetString(rsa.PrivateDecryption(Convert.FromBase64String(EncryptedString)));
                    else
                        return UTF8Encoding.UTF8.GetString(rsa.PublicDecryption(Convert.FromBase64String(EncryptedString)));
                }
            }
            catch {
                return "";
            }
        }

        #endregion

        #region DES, pre-shared key secret encryption

        // Info: http://msdn2.microsoft.com/en-us/library/system.security.cryptography.tripledescryptoserviceprovider.aspx

        public static string EncryptDES(string UnencryptedString, string Key)
        {
            string retval = "";
            // Whitespace-only input returns empty without encrypting. A null input throws here,
            // outside the try.
            if (UnencryptedString.Trim() == "") return "";
            try
            {
                Byte[] bytes = System.Text.UTF8Encoding.UTF8.GetBytes(UnencryptedString);
                var des = new TripleDESCryptoServiceProvider();
                // The key is the UTF8 bytes of Key, so it must come to 16 or 24 bytes. Any other
                // length throws, and the method then returns empty.
                des.Key = System.Text.UTF8Encoding.UTF8.GetBytes(Key);
                des.Mode = CipherMode.ECB;
                des.Padding = PaddingMode.PKCS7;
                ICryptoTransform desEncrypt = des.CreateEncryptor();
                Byte[] outBlock = desEncrypt.TransformFinalBlock(bytes, 0, bytes.Length);
                des.Clear();
                retval = Convert.ToBase64String(outBlock, 0, outBlock.Length);
            }
            catch { }
            return retval;
        }
        /// <summary>
        /// Reverses EncryptDES with the same key, mode and padding. Invalid Base64, a bad key
        /// length, or a failed padding check all give an empty string.
        /// </summary>
        public static string DecryptDES(string EncryptedString, string Key)
        {
            string retval = "";
            if (EncryptedString.Trim() == "") return "";
            try
            {
                Byte[] bytes = Convert.FromBase64String(EncryptedString);
                var des = new TripleDESCryptoServiceProvider();
                des.Key = System.Text.UTF8Encoding.UTF8.GetBytes(Key);
                des.Mode = CipherMode.ECB;
                des.Padding = PaddingMode.PKCS7;
                ICryptoTransform desDecrypt = des.CreateDecryptor();
                Byte[] outBlock = desDecrypt.TransformFinalBlock(bytes, 0, bytes.Length);
                des.Clear();
                retval = System.Text.UTF8Encoding.UTF8.GetString(outBlock);
            }
            catch { }
            return retval;
        }
        #endregion
    }
}
