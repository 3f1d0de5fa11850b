using System;

namespace LicenseManager.Core
{
    internal abstract partial class LicenseBase
    {
        /// <summary>
        /// Checks the Authenticode signature of the product's library (LSLicense&lt;name&gt;.dll,
        /// signed by LS). Any failure, an exception included (on Linux the Windows APIs behind it
        /// are missing), counts as not signed.
        /// </summary>
        public bool ControlLibraryCheckSignature()
        {
            try
            {
                return CheckSignature.Verify("LSLicense" + License + ".dll", CheckSignature.dllOwner.LS);
            }
            catch (Exception e)
            {
                LogFile.WriteException(GetType().Name, e);
                return false;
            }
        }
    }
}
