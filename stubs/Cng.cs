// Stand-in for Windows CNG's CngKey and ECDiffieHellmanCng, which throw PlatformNotSupportedException
// off Windows. Compiled only where the OS is not Windows; internal, so that it shadows the framework's
// types only in the assembly that compiles it. The work is handed on to .NET's ECDiffieHellman (P-256);
// a persisted key is kept as a file under the user's application-data folder.
using System.IO;

namespace System.Security.Cryptography
{
    internal sealed class CngKey : IDisposable
    {
        private const int EccPublicP256Magic = 0x314B4345; // "ECK1", an ECDH P-256 public key blob

        internal readonly ECDiffieHellman Key;

        private CngKey(ECDiffieHellman key)
        {
            Key = key;
        }

        private static string KeyPath(string keyName)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CngKeys", keyName);
        }

        public static bool Exists(string keyName, CngProvider provider)
        {
            return File.Exists(KeyPath(keyName));
        }

        public static CngKey Create(CngAlgorithm algorithm)
        {
            return new CngKey(ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256));
        }

        public static CngKey Create(CngAlgorithm algorithm, string keyName, CngKeyCreationParameters creationParameters)
        {
            var key = Create(algorithm);
            Directory.CreateDirectory(Path.GetDirectoryName(KeyPath(keyName)));
            File.WriteAllBytes(KeyPath(keyName), key.Key.ExportECPrivateKey());
            return key;
        }

        public static CngKey Open(string keyName)
        {
            var key = ECDiffieHellman.Create();
            key.ImportECPrivateKey(File.ReadAllBytes(KeyPath(keyName)), out _);
            return new CngKey(key);
        }

        public static CngKey Import(byte[] keyBlob, CngKeyBlobFormat format)
        {
            var size = BitConverter.ToInt32(keyBlob, 4);
            var point = new ECPoint { X = keyBlob[8..(8 + size)], Y = keyBlob[(8 + size)..] };
            return new CngKey(ECDiffieHellman.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = point }));
        }

        public byte[] Export(CngKeyBlobFormat format)
        {
            var point = Key.ExportParameters(false).Q;
            var blob = new byte[8 + point.X.Length + point.Y.Length];
            BitConverter.GetBytes(EccPublicP256Magic).CopyTo(blob, 0);
            BitConverter.GetBytes(point.X.Length).CopyTo(blob, 4);
            point.X.CopyTo(blob, 8);
            point.Y.CopyTo(blob, 8 + point.X.Length);
            return blob;
        }

        public void Dispose()
        {
            Key.Dispose();
        }
    }

    internal sealed class ECDiffieHellmanCng : IDisposable
    {
        private readonly CngKey key;

        public ECDiffieHellmanCng(CngKey key)
        {
            this.key = key;
        }

        // CNG's default derivation: SHA-256 of the shared secret.
        public byte[] DeriveKeyMaterial(CngKey otherPartyPublicKey)
        {
            return key.Key.DeriveKeyFromHash(otherPartyPublicKey.Key.PublicKey, HashAlgorithmName.SHA256);
        }

        public void Dispose()
        {
        }
    }
}
