using System.Linq;
using System.Text;

namespace NSEC.Common.MD5
{
    public static class MD5Class
    {
        /// <summary>
        /// Hex MD5 of the UTF-8 bytes.
        /// </summary>
        public static string MD5String(string text)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                // Lowercase, 32 hex digits; a null text throws in GetBytes.
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            }
        }
    }
}
