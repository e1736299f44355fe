using System;
using System.Security.Cryptography;
using System.Text;

namespace Zenbedor.lib
{
    public class MD5Core
    {
        /// <summary>
        /// MD5 of the string's UTF-8 bytes, as hex.
        /// </summary>
        public static string GetHashString(string input)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input)));
        }
    }
}
