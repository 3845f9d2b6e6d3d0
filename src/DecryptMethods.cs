/*
 * Decrypts a received stream into the user's documents folder, using an AES key agreed by ECDH
 * between a persisted local key and the sender's public key. The caller sets FileDec, and
 * ExtractFileName creates the shared reader, so the calls must run ExtractFileName,
 * CheckForPassword, DecryptFile in that order. DecryptFile closes FileDec when it is done.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace TranSec
{
    public static class DecryptMethods
    {
        #region Properties

        public static Stream FileDec { get; set; }

        #endregion Properties

        #region Fields

        private static BinaryReader _reader;

        private static string FileName;

        #endregion Fields

        #region Methods

        /// <summary>
        /// Starts a new reader over FileDec and keeps the name in FileName for DecryptFile's output
        /// path.
        /// </summary>
        public static string ExtractFileName()
        {
            _reader = new BinaryReader(FileDec);
            FileName = _reader.ReadByteString(_reader.ReadInt32());
            return FileName;
        }

        /// <summary>
        /// Reads the next length-prefixed string and undoes the +1 character shift; a zero length,
        /// sent when no password was given, yields an empty string.
        /// </summary>
        public static string CheckForPassword()
        {
            return KeyHandler.DecHomomorphic(_reader.ReadByteString(_reader.ReadInt32()));
        }

        public static void DecryptFile()
        {
            var senderPublicKey = _reader.ReadBytes(_reader.ReadInt32());
            var decryptProvider = new AesCryptoServiceProvider();
            // BlockSize is in bits, so 128 >> 3 gives a 16-byte IV, read straight after the sender
            // key.
            var byteLenght_IV = decryptProvider.BlockSize >> 3;
            var iv = new byte[byteLenght_IV];
            for (int i = 0; i < byteLenght_IV; i++)
            {
                iv[i] = _reader.ReadByte();
            }
            CngKey pair = null;
            // The named key lives in the software key storage provider, so it is created once and
            // reopened on later runs.
            if (!CngKey.Exists(@"TranSecSignature", CngProvider.MicrosoftSoftwareKeyStorageProvider))
            {
                CngKeyCreationParameters keyCreationParameters = new CngKeyCreationParameters { Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider };
                pair = CngKey.Create(CngAlgorithm.ECDiffieHellmanP256, @"TranSecSignature", keyCreationParameters);
            }
            else
            {
                pair = CngKey.Open(@"TranSecSignature");
            }
            using (var generatedKey = new ECDiffieHellmanCng(pair))
            {
                using (var destPubKey = CngKey.Import(senderPublicKey, CngKeyBlobFormat.EccPublicBlob))
                {
                    decryptProvider.Key = generatedKey.DeriveKeyMaterial(destPubKey);
                    decryptProvider.IV = iv;
                    decryptProvider.Padding = PaddingMode.PKCS7;



                    var destPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\TranSecReceived";
                    if (!Directory.Exists(destPath))
                        Directory.CreateDirectory(destPath);
                    using (ICryptoTransform decryptor = decryptProvider.CreateDecryptor())
                    {
                        // Path.GetFileName drops any directory part of the received name, so
                        // a\b.txt is saved as b.txt; an existing file with that name is
                        // overwritten.
                        using (var output = File.Create(destPath + $"\\{Path.GetFileName(FileName)}"))
                        {
                            var outputStream = new CryptoStream(output, decryptor, CryptoStreamMode.Write);
                            // Everything left after the IV is ciphertext: with 2500 bytes
                            // remaining, n = 2 full 1024-byte blocks and m = 452.
                            int n = (int)((FileDec.Length - FileDec.Position) / 1024);
                            int m = (int)((FileDec.Length - FileDec.Position) % 1024);
                            for (int i = 0; i < n; i++)
                            {
                                outputStream.Write(_reader.ReadBytes(1024), 0, 1024);
                            }
                            if (m > 0)
                            {
                                var data = _reader.ReadBytes(m);
                                outputStream.Write(data, 0, m);
                            }

                            outputStream.Close();
                        }
                    }
                    decryptProvider.Clear();
                }
            }
            FileDec.Close();

        }

        #endregion Methods
    }
}
