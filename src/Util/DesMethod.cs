using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace NSEC.Core.Util
{
    /// <summary>
    /// DES over UTF-8 text, Base64 outside: the format of the software-rules export file.
    /// </summary>
    public static class DesMethod
    {
        /// <summary>
        /// Fixed 8-byte key and IV; every export file is written and read with these same ones.
        /// </summary>
        private static readonly byte[] Key = Encoding.ASCII.GetBytes("NsEcRuLe");
        private static readonly byte[] IV = Encoding.ASCII.GetBytes("DlpExprt");

        public static string Encrypt(string text)
        {
            using (var des = new DESCryptoServiceProvider())
            {
                // DES defaults to CBC with PKCS7 padding, so 5 bytes become 8 and 8 become 16.
                return Convert.ToBase64String(Transform(des.CreateEncryptor(Key, IV), Encoding.UTF8.GetBytes(text)));
            }
        }

        public static string Decrypt(string text)
        {
            using (var des = new DESCryptoServiceProvider())
            {
                // Bad padding throws CryptographicException; text that is not Base64 throws
                // FormatException.
                return Encoding.UTF8.GetString(Transform(des.CreateDecryptor(Key, IV), Convert.FromBase64String(text)));
            }
        }

        private static byte[] Transform(ICryptoTransform transform, byte[] data)
        {
            using (var output = new MemoryStream())
            {
                using (var crypto = new CryptoStream(output, transform, CryptoStreamMode.Write))
                {
                    // The CryptoStream must close first to flush the final padded block.
                    crypto.Write(data, 0, data.Length);
                }
                return output.ToArray();
            }
        }
    }
}
