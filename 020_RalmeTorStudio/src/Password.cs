/*
 * Turns a string into the lowercase hexadecimal MD5 digest of its UTF-8 bytes and checks a string
 * against a stored digest; each public method creates and disposes its own MD5 instance and passes
 * it to the private helpers.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace RalmeTor.Studio
{
    public class Password
    {
        private static string GetMd5Hash(MD5 md5Hash, string input)
        {
            byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));

            StringBuilder sBuilder = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                // Each byte becomes two lowercase hex digits, so the 16 digest bytes give a
                // 32-character string.
                sBuilder.Append(data[i].ToString("x2"));
            }

            return sBuilder.ToString();
        }

        private static bool VerifyMd5Hash(MD5 md5Hash, string input, string hash)
        {
            string hashOfInput = GetMd5Hash(md5Hash, input);

            // The case-insensitive comparison lets a stored digest written in uppercase still
            // match.
            StringComparer comparer = StringComparer.OrdinalIgnoreCase;
            return 0 == comparer.Compare(hashOfInput, hash);
        }

        public static string GetHash(string input)
        {
            using (MD5 md5Hash = MD5.Create())
            {
                return GetMd5Hash(md5Hash, input);
            }
        }

        public static bool Verify(string input, string hash)
        {
            using (MD5 md5Hash = MD5.Create())
            {
                return VerifyMd5Hash(md5Hash, input, hash);
            }
        }
    }
}
