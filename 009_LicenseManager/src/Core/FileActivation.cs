using System.IO;

namespace LicenseManager.Core
{
    /// <summary>
    /// Type of license activation based on  file
    /// </summary>
    internal class FileActivation 
    {
        /// <summary>
        /// Path of file
        /// </summary>
        public string Path { get; }

        /// <summary>
        /// Indicates if activation information is valid
        /// </summary>
        public bool IsValid { get; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="p_path">Path of file</param>
        public FileActivation(string p_path)
        {
            // A null or empty path is kept as given; File.Exists returns false for it, so IsValid
            // is simply false.
            Path = p_path;

            // Existence is checked once at construction, so a file created or deleted later does
            // not change IsValid.
            IsValid = File.Exists(p_path);
        }
    }
}
