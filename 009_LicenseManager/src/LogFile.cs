/*
 * Writes a plain-text log shared by the license code. An Initialise overload resolves a path under
 * the per-user application data folder, creates the mutex and truncates the file. Later Write
 * calls append timestamped lines to that file. All state is static, so the most recent Initialise
 * decides the file for every caller. Until a file name is set, Write and the helpers that call it
 * return without writing.
 */
using LicenseManager.Core;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

namespace LicenseManager
{
    internal class LogFile
    {
        /// <summary>
        /// An empty name means not initialised. Write checks this before it touches the mutex,
        /// which only Initialise creates.
        /// </summary>
        private static string m_fileName = "";
        private static Mutex m_mutex;

        public static void Initialise(string p_filePath)
        {
            try
            {
                m_fileName = p_filePath;
                // A new unnamed mutex is created on each Initialise and replaces the previous one.
                // It serialises file access between threads of this process.
                m_mutex = new Mutex();
                m_mutex.WaitOne();
                // CreateText truncates an existing file, so each Initialise starts the log empty.
                using (StreamWriter l_log = File.CreateText(m_fileName))
                {
                    l_log.Write("");
                }
            }
            finally
            {
                m_mutex.ReleaseMutex();
            }
        }
        public static string GetDirectoryRoot()
        {
            // Every occurrence of the text Local in the folder path becomes LocalLow. A path
            // without it is returned unchanged.
            var l_folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return l_folder.Replace("Local", "LocalLow");
        }
        /// <summary>
        /// Joins the two names into a nested folder under the data root. For example, "A", "Logs",
        /// "x.txt" gives root/A/Logs/x.txt.
        /// </summary>
        public static void Initialise(string p_directoryName, string p_subDirectoryName, string p_fileName)
        {
            string l_path = Path.Combine(p_directoryName, p_subDirectoryName);
            Initialise(l_path, p_fileName);
        }
        public static void Initialise(string p_directoryName, string p_fileName)
        {
            string l_directoryRoot = GetDirectoryRoot();
            string l_fullDirectoryPath = Path.Combine(l_directoryRoot, p_directoryName);
            // CreateDirectory also creates missing parent folders, so a nested directory name
            // works here.
            if (!Directory.Exists(l_fullDirectoryPath))
                Directory.CreateDirectory(l_fullDirectoryPath);
            string l_path = Path.Combine(l_fullDirectoryPath, p_fileName);
            Initialise(l_path);
        }
        #region Write 
        public static void WriteException(string p_class, Exception p_e, [CallerMemberName] string p_method = "")
        {
            Write($"Error in '{p_class}' with function named : '{p_method}' - Exception : {p_e}");
        }

        public static void WriteError(string p_msg)
        {
            Write("Error : " + p_msg);
        }
        public static void Write(string msg)
        {
            // Messages are dropped silently until an Initialise overload has run.
            if (m_fileName == "")
                return;
            try
            {
                m_mutex.WaitOne();
                using (StreamWriter l_log = File.AppendText(m_fileName))
                {
                    // Each line carries only the time of day, with no date, for example
                    // [14:05:09][CSHARP] message.
                    l_log.WriteLine($"[{DateTime.Now:HH:mm:ss}][CSHARP] {msg}");
                }
            }
            finally
            {
                m_mutex.ReleaseMutex();
            }
        }
        private static string DateToString(LicenseBase.Date p_date)
        {
            // The year is padded to four digits and the month and day to two, joined by
            // backslashes.
            string l_string = p_date.Year.ToString("0000") + "\\" + p_date.Month.ToString("00") + "\\" + p_date.Day.ToString("00");
            return l_string;
        }
        public static string TokenToString(LicenseBase.Token[] p_tokens, int p_tokenNbr)
        {
            string l_tokenString = "";
            // A null or empty array, or a count of zero, gives None.
            if (p_tokens == null || p_tokens.Length == 0 || p_tokenNbr == 0)
            {
                return "None";
            }
            var l_tokenLenth = p_tokens.Length;
            // Only the first p_tokenNbr names are printed, capped at the array length. With 5
            // tokens, a count of 2 prints two names joined by a slash, and a count of 8 prints all
            // five.
            if (p_tokenNbr < p_tokens.Length)
                l_tokenLenth = p_tokenNbr;
            for (var i = 0; i < l_tokenLenth; i++)
            {
                l_tokenString += p_tokens[i].Name;
                if (i != l_tokenLenth - 1)
                    l_tokenString += "/";
            }
            return l_tokenString;
        }
        public static void WriteLicInfo(string p_LicenseName, LicenseBase.LicenseReturn p_rc, LicenseBase.LicenseDefinition p_licenseDefinition)
        {
            string l_string = "\n#############################################################\n"
                            + $"    {p_LicenseName} : {p_rc}\n"
                            + "#############################################################\n";
            // Definition fields are appended only when the return code is neither
            // LicenseNotActivated nor Error.
            if (p_rc != LicenseBase.LicenseReturn.LicenseNotActivated && p_rc != LicenseBase.LicenseReturn.Error)
            {
                string l_tokenString = TokenToString(p_licenseDefinition.Tokens, p_licenseDefinition.TokensNumber);
                string l_licDef = $"   - Start Date         : {DateToString(p_licenseDefinition.StartDate)}\n"
                + $"   - End Date           : {DateToString(p_licenseDefinition.EndDate)}\n"
                + $"   - Customer email     : {p_licenseDefinition.CustomerEmail}\n"
                + $"   - Customer name      : {p_licenseDefinition.CustomerName}\n"
                + $"   - customer company   : {p_licenseDefinition.CustomerCompany}\n"
                + $"   - Customer site      : {p_licenseDefinition.CustomerSite}\n"
                + $"   - Generated By       : {p_licenseDefinition.GeneratedBy}\n"
                + $"   - Tokens             : {l_tokenString}\n";
                l_string += l_licDef;
            }
            Write(l_string);
        }
        #endregion
    }
}
