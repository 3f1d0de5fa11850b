/*
 * Hashes passwords with salted PBKDF2-HMAC-SHA256 and checks input against either that format or a
 * plain MD5 hex string. GetHash draws a fresh random salt, derives a key through DeriveKey and
 * joins both as base64 around a colon. Verify splits the stored value, sends anything without
 * exactly one colon to the MD5 path, and otherwise rederives the key from the stored salt and
 * compares.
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
                // "x2" writes two lowercase hex digits per byte, so the 16-byte MD5 digest becomes
                // 32 characters.
                sBuilder.Append(data[i].ToString("x2"));
            }

            return sBuilder.ToString();
        }

        private static bool VerifyMd5Hash(MD5 md5Hash, string input, string hash)
        {
            string hashOfInput = GetMd5Hash(md5Hash, input);

            // Ignoring case lets stored hex in uppercase match the lowercase output.
            StringComparer comparer = StringComparer.OrdinalIgnoreCase;
            return 0 == comparer.Compare(hashOfInput, hash);
        }

        /// <summary>
        /// The count is not stored in the hash, so changing it makes every existing salted hash
        /// fail Verify.
        /// </summary>
        private const int Iterations = 10000;

        /// <summary>
        /// A salted PBKDF2 (HMAC-SHA256) hash, written as "salt:key" in base64, so that equal
        /// inputs give different hashes.
        /// </summary>
        public static string GetHash(string input)
        {
            byte[] salt = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(salt);
            }
            return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(DeriveKey(input, salt));
        }

        /// <summary>
        /// Checks a "salt:key" hash from GetHash; any other value is taken as the unsalted MD5 hex
        /// hash that earlier settings files hold.
        /// </summary>
        public static bool Verify(string input, string hash)
        {
            string[] parts = hash?.Split(':');
            // A null hash also lands here; ordinal comparison puts null below any string, so it
            // returns false.
            if (parts == null || parts.Length != 2)
            {
                using (MD5 md5Hash = MD5.Create())
                {
                    return VerifyMd5Hash(md5Hash, input, hash);
                }
            }
            try
            {
                // Bad base64 or a salt too short for Rfc2898DeriveBytes throws, and the catch
                // below returns false.
                return Convert.ToBase64String(DeriveKey(input, Convert.FromBase64String(parts[0]))) == parts[1];
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException)
            {
                return false;
            }
        }

        private static byte[] DeriveKey(string input, byte[] salt)
        {
            using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(input, salt, Iterations, HashAlgorithmName.SHA256))
            {
                return kdf.GetBytes(32);
            }
        }
    }
}
