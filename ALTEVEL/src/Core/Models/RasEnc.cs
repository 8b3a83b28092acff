using System.Security.Cryptography;
using System.Text;

namespace ALTEVEL.Core.Models
{
    /// <summary>
    /// The encryption of the key files: AES-256-CBC with PKCS7 padding, the key being the SHA-256 of
    /// the strings the caller passes, the random IV in front of the cipher text. The text forms are
    /// Base64.
    /// </summary>
    public static class RasEnc
    {
        private const int IvSize = 16;

        /// <summary>
        /// The key of an encrypted zip entry: its name and its date (yyyyMMdd).
        /// </summary>
        public static byte[] GetNvraskeyDecodeMixkey(string entryName, string yyyyMMdd)
        {
            return DeriveKey(entryName + yyyyMMdd);
        }

        /// <summary>
        /// The key of the per-key secret files: ras_seq and ras_uuid as written in the key file.
        /// </summary>
        public static byte[] GetRegistryEncodeKey(string rasSeq, string rasUuid)
        {
            return DeriveKey(rasSeq + rasUuid);
        }

        public static byte[] Decrypt(byte[] key, byte[] data)
        {
            if (data.Length < IvSize)
            {
                throw new CryptographicException("Encrypted data is too short.");
            }
            using var aes = Aes.Create();
            aes.Key = key;
            return aes.DecryptCbc(data.AsSpan(IvSize), data.AsSpan(0, IvSize));
        }

        public static string DecryptDecode(byte[] key, string base64)
        {
            return Encoding.UTF8.GetString(Decrypt(key, Convert.FromBase64String(base64.Trim())));
        }

        public static string EncryptEncode(byte[] key, string plain)
        {
            using var aes = Aes.Create();
            aes.Key = key;
            var iv = RandomNumberGenerator.GetBytes(IvSize);
            var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plain), iv);
            return Convert.ToBase64String([.. iv, .. cipher]);
        }

        public static string Sha1String(byte[] data)
        {
            return Convert.ToHexStringLower(SHA1.HashData(data));
        }

        private static byte[] DeriveKey(string source)
        {
            return SHA256.HashData(Encoding.UTF8.GetBytes(source));
        }
    }
}
