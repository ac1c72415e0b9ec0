/*
 * Adds a string extension returning the MD5 digest as hex text.
 */
using System.Security.Cryptography;
using System.Text;

namespace BelraVex.ObmeRix.CommonTypes
{
    public static class StringExtensions
    {
        /// <summary>
        /// The MD5 of the text's UTF-8 bytes as lower-case hex.
        /// </summary>
        public static string GetMD5(this string text)
        {
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text));
                var hex = new StringBuilder(hash.Length * 2);
                // Each of the 16 digest bytes gives two digits, so the result is always 32
                // characters; byte 10 gives "0a".
                foreach (var b in hash)
                    hex.Append(b.ToString("x2"));
                return hex.ToString();
            }
        }
    }
}
