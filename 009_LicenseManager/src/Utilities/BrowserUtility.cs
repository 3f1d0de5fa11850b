/*
 * Wraps Windows Forms file dialogs to ask the user for a file to save or load, and returns that
 * file's absolute path. Each call shows a modal dialog and builds its filter from the arguments.
 * Any result other than OK is treated as failure and throws Exception, so callers must catch it to
 * handle a cancelled dialog.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace LicenseManager.Utilities
{
    public class BrowserUtility
    {
        public static string GetSavingPath(string p_browserName, string p_directory, string p_defaultFileName, string p_filterName, string p_extention)
        {
            // The filter takes the form description|*.ext; for example, name "Text" with extension
            // "txt" gives "Text|*.txt", so the extension is passed without its dot.
            SaveFileDialog browser = new SaveFileDialog
            {
                Title = p_browserName,
                Filter = p_filterName + "|*." + p_extention,
                FileName = p_defaultFileName,
                RestoreDirectory = true,
            };

            if (browser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                return Path.GetFullPath(browser.FileName);
            else
                throw new Exception("[BrowserUtility] GetXMLSavingPath - null or empty path");
        }

        public static string GetLoadingPath(string p_browserName, string p_directory, string p_filterName, string p_extention)
        {
            OpenFileDialog browser = new OpenFileDialog()
            {
                Title = p_browserName,
                Filter = p_filterName + "|*." + p_extention,
                RestoreDirectory = true,
            };

            if (browser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                return Path.GetFullPath(browser.FileName);
            else
                throw new Exception("[BrowserUtility] GetXMLLoadingPath - null or empty path");
        }

        /// <summary>
        /// Offers two extensions under an empty description. Only the first two entries are read,
        /// so an array with fewer than two elements throws IndexOutOfRangeException and any extra
        /// entries are ignored.
        /// </summary>
        public static string GetLoadingPath(string p_browserName, string p_directory, string[] p_extention)
        {
            if (p_extention == null)
                throw new ArgumentNullException("p_extention");

            OpenFileDialog browser = new OpenFileDialog()
            {
                Title = p_browserName,
                Filter = string.Empty + "|*." + p_extention[0] + ";*." + p_extention[1],
                RestoreDirectory = true,
            };

            if (browser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                return Path.GetFullPath(browser.FileName);
            else
                throw new Exception("[BrowserUtility] GetXMLLoadingPath - null or empty path");
        }
    }
}
