// Stand-in for the third-party RSAEncryptionLib library that BinsWeb/Encryption.cs calls. Only the
// members it uses: keys loaded from .NET's RSA key XML, and raw RSA with either half of the key
// (System.Numerics.BigInteger), removing PKCS#1 v1.5 padding block by block.
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Xml;

namespace RSAEncryptionLib
{
    public class RSAEncryption : IDisposable
    {
        private BigInteger Modulus, Exponent;
        private int BlockSize;

        public void LoadPublicFromXml(string KeyXml) { Load(KeyXml, "Exponent"); }

        public void LoadPrivateFromXml(string KeyXml) { Load(KeyXml, "D"); }

        /// <summary>
        /// Undoes an encryption made with the private key (a signature-style block, padding type 1).
        /// </summary>
        public byte[] PublicDecryption(byte[] Data) { return Decrypt(Data, 1); }

        /// <summary>
        /// Undoes an encryption made with the public key (padding type 2).
        /// </summary>
        public byte[] PrivateDecryption(byte[] Data) { return Decrypt(Data, 2); }

        public void Dispose() { Modulus = Exponent = BigInteger.Zero; }

        private void Load(string KeyXml, string ExponentName)
        {
            XmlDocument Doc = new XmlDocument();
            Doc.LoadXml(KeyXml);
            byte[] ModulusBytes = Convert.FromBase64String(Doc.DocumentElement["Modulus"].InnerText);
            Modulus = FromBigEndian(ModulusBytes);
            Exponent = FromBigEndian(Convert.FromBase64String(Doc.DocumentElement[ExponentName].InnerText));
            BlockSize = ModulusBytes.Length;
        }

        private byte[] Decrypt(byte[] Data, byte PaddingType)
        {
            if (Modulus.IsZero) throw new InvalidOperationException("No key loaded");
            if (Data.Length % BlockSize != 0) throw new ArgumentException("Data is not a whole number of blocks");
            List<byte> Result = new List<byte>();
            for (int Offset = 0; Offset < Data.Length; Offset += BlockSize)
            {
                byte[] Block = new byte[BlockSize];
                Array.Copy(Data, Offset, Block, 0, BlockSize);
                byte[] Plain = ToBigEndian(BigInteger.ModPow(FromBigEndian(Block), Exponent, Modulus), BlockSize);
                // 00 | type | padding bytes | 00 | message
                if (Plain[0] != 0 || Plain[1] != PaddingType) throw new ArgumentException("Bad padding");
                int Separator = Array.IndexOf(Plain, (byte)0, 2);
                if (Separator < 10) throw new ArgumentException("Bad padding");
                for (int i = Separator + 1; i < Plain.Length; i++) Result.Add(Plain[i]);
            }
            return Result.ToArray();
        }

        private static BigInteger FromBigEndian(byte[] Bytes)
        {
            byte[] Little = new byte[Bytes.Length + 1];
            for (int i = 0; i < Bytes.Length; i++) Little[i] = Bytes[Bytes.Length - 1 - i];
            return new BigInteger(Little);
        }

        private static byte[] ToBigEndian(BigInteger Value, int Length)
        {
            byte[] Little = Value.ToByteArray();
            byte[] Big = new byte[Length];
            for (int i = 0; i < Length && i < Little.Length; i++) Big[Length - 1 - i] = Little[i];
            return Big;
        }
    }
}
