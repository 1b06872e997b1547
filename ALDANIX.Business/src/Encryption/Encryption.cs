using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ALDANIX.Business.Encryption
{
    /// <summary>
    /// Reversible text form of keys and of the secrets in the settings: URL-safe Base64 of the
    /// UTF-8 text, so an encoded key can travel in a link.
    /// </summary>
    public static class TK5Cryptography
    {
        public static string EncodeString(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static string DecodeString(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var b64 = text.Replace('-', '+').Replace('_', '/');
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            return Encoding.UTF8.GetString(Convert.FromBase64String(b64));
        }
    }

    /// <summary>
    /// AES-256-CBC encryption authenticated with HMAC-SHA512 (encrypt then MAC). Keys are given
    /// as Base64 text; the output is IV, cipher text, then the 64-byte tag.
    /// </summary>
    public static class AESHMAC512
    {
        private const int TagLength = 64;

        public static byte[] EncryptToBytes(byte[] data, string cryptKey, string authKey)
        {
            using var aes = Aes.Create();
            aes.Key = Key(cryptKey, 32);
            aes.GenerateIV();
            var cipher = aes.EncryptCbc(data, aes.IV);
            var body = aes.IV.Concat(cipher).ToArray();
            using var hmac = new HMACSHA512(Key(authKey, 16));
            return body.Concat(hmac.ComputeHash(body)).ToArray();
        }

        public static byte[] LoadDecryptedBytes(byte[] data, string cryptKey, string authKey)
        {
            if (data == null || data.Length < 16 + TagLength) return null;
            var body = data.Take(data.Length - TagLength).ToArray();
            using (var hmac = new HMACSHA512(Key(authKey, 16)))
            {
                if (!CryptographicOperations.FixedTimeEquals(hmac.ComputeHash(body), data.Skip(body.Length).ToArray()))
                    return null;
            }
            using var aes = Aes.Create();
            aes.Key = Key(cryptKey, 32);
            return aes.DecryptCbc(body.Skip(16).ToArray(), body.Take(16).ToArray());
        }

        public static void SaveEncryptedFile(string path, byte[] data, string cryptKey, string authKey)
        {
            var folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllBytes(path, EncryptToBytes(data, cryptKey, authKey));
        }

        public static byte[] LoadDecryptedFile(string path, string cryptKey, string authKey)
        {
            if (!File.Exists(path)) return null;
            return LoadDecryptedBytes(File.ReadAllBytes(path), cryptKey, authKey);
        }

        private static byte[] Key(string base64, int length)
        {
            var bytes = string.IsNullOrEmpty(base64) ? Array.Empty<byte>() : Convert.FromBase64String(base64);
            return bytes.Length == length ? bytes : SHA256.HashData(bytes).Take(length).ToArray();
        }
    }
}
