using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace GARTATRO
{
    /// <summary>
    /// SHA-256 checks that compare a file's lowercase hex digest with an expected string.
    /// </summary>
    class CheckSum
    {
        /// <summary>
        /// Check module checksum
        /// </summary>
        /// <param name="moduleName">name of dll without extension</param>
        /// <param name="keySHA256">crypted key</param>
        /// <returns>true : checksum valid , false : non valid</returns>
        public static bool ControlModuleChecksum(string moduleName, string keySHA256)
        {
            // A module that is not found, a read failure or any exception all yield false.
            bool isValid = false;
            try
            {
                Process currentProcess = Process.GetCurrentProcess();
                ProcessModuleCollection modules = currentProcess.Modules;
                for (int moduleIndex = 0; moduleIndex < modules.Count; moduleIndex++)
                {
                    var module = modules[moduleIndex];
                    String fileName = Path.GetFileName(module.FileName);
                    // The name match ignores case and includes the extension; the file name is
                    // compared, not the full path.
                    if (fileName.ToLowerInvariant() == moduleName.ToLowerInvariant())
                    {
                        byte[] hashValue;
                        bool isGotHash = GetFileHash(module.FileName, out hashValue);
                        if (isGotHash)
                        {
                            String digestName = "";
                            // Each byte becomes two lowercase hex digits, giving a 64-character
                            // string. The comparison is ordinal and case-sensitive, so keySHA256
                            // must be lowercase.
                            for (int x = 0; x < hashValue.Length; x++)
                                digestName += hashValue[x].ToString("x02");
                            if (digestName.Equals(keySHA256))
                                isValid = true;
                        }
                    }
                }
            }
            catch (Exception) { }
            return isValid;
        }

        /// <summary>
        ///  Check checksum of a file
        /// </summary>
        /// <param name="filePath"> file complete path </param>
        /// <param name="keySHA256"> sha256 key of the file</param>
        /// <returns> true : checksum valid , false : non valid</returns>
        public static bool ControlFileChecksum(string filePath, string keySHA256)
        {
            bool isValid = false;
            byte[] hashValue;
            bool isGotHash = GetFileHash(filePath, out hashValue);
            if (isGotHash)
            {
                String digestName = "";
                for (int x = 0; x < hashValue.Length; x++)
                    digestName += hashValue[x].ToString("x02");
                if (digestName.Equals(keySHA256))
                    isValid = true;
            }
            return isValid;
        }

        /// <summary>
        ///  Get sha256 key of a specific file
        /// </summary>
        /// <param name="filePath">complete file path</param>
        /// <param name="hashValue"> output hash value</param>
        /// <returns> true : hashValue is correct , false : cather error during extraction</returns>
        private static bool GetFileHash(string filePath, out byte[] hashValue)
        {
            hashValue = null;
            SHA256 mySHA256 = SHA256.Create();
            FileInfo fileInfo = new FileInfo(filePath);
            try
            {
                FileStream fileStream = fileInfo.Open(FileMode.Open, FileAccess.Read);
                // Rewinds the stream to the start so the whole file is hashed.
                fileStream.Position = 0;
                hashValue = mySHA256.ComputeHash(fileStream);
                fileStream.Close();
                return true;
            }
            catch (System.IO.IOException)
            {
            }
            catch (UnauthorizedAccessException)
            { }
            return false;
        }

        /// <summary>
        ///  Debug function that formats a byte array
        /// </summary>
        /// <param name="array"> byte array input</param>
        private static void PrintByteArray(byte[] array)
        {
            string output = "";
            for (int i = 0; i < array.Length; i++)
            {
                output += $"{array[i]:x02} ";
            }
        }
    }
}
